using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// One row per (reader, language) in the v36 per-language profile table
    /// — captured incrementally as surveys complete. Each language's
    /// answers supersede the single questionnaire only when conditions hold;
    /// having a row doesn't change any resolver's behaviour by itself.
    /// Per-account RLS (student, teacher, admin), so no RPCs. Every method
    /// marshals to the main thread — call only from the UI thread. A
    /// repository is cheap — <see cref="CloudBackendServices.Get{TRepo}"/>
    /// builds a fresh one from the client's current (authenticated) state.
    /// </summary>
    public interface IReaderLanguageProfileRepository
    {
        /// <summary>Every language row for a reader, UI thread. Empty when
        /// nothing is captured yet — the common case (single-profile mode).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderLanguageProfile>> GetForUserAsync(System.Guid userId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Insert or update one language's row (the <c>(user_id, language)</c>
        /// pair is the upsert identity). <see cref="Models.ReaderLanguageProfile.UpdatedAt"/>
        /// is always reset to client UTC — the sync conflict rule is newer-wins
        /// per (reader, language), independently of the family-level
        /// single-profile stamp, so one language's edit never clobbers another's.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task UpsertAsync(Models.ReaderLanguageProfile profile,
            System.Threading.CancellationToken ct = default);
    }
}
