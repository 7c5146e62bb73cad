using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// The school term-week schedule (v40): the family's current-
    /// week refresh dates — the rewrite of the former per-install term-start
    /// store as family-owned data. DOMAIN data, same pattern as the
    /// composition prompt language and the children: own-row
    /// UPDATES ON THE SCHOOLS ROW under RLS, family-wide settings policy
    /// (parent; teacher when a grant exists) propagated through the schools-
    /// row family model. No RPCs — a 365-day future-dated auto-distance
    /// cadence might need none either: the schools-row RLS guard rejects
    /// a colleague's UPDATE — a teacher with no live grant to the
    /// family fails the WITH CHECK and the UPDATE silently matches zero
    /// rows, which the repository surfaces as a recorded internal failure
    /// (the v23–v31 silent-failure discipline). Every method marshals to
    /// the main thread — call only from the UI thread. A repository is
    /// cheap — <see cref="CloudBackendServices.Get{TRepo}"/> builds a fresh
    /// one from the client's current (authenticated) state.
    /// </summary>
    public interface ISchoolTermRepository
    {
        /// <summary>
        /// The family's saved refresh dates (family-owned domain data;
        /// Monday-normalised already at save), UI thread. Empty when the
        /// family never chose any (the beat defaults from now) and on any
        /// error (logged, never thrown) — a saved nothing reads the same
        /// as not reachable. Main thread only.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<DateOnly>> GetTermStartsAsync(
            CancellationToken ct = default);

        /// <summary>The edit-page read: term dates + saver identity in
        /// one RLS-scoped clerk-schema read, UI thread. An empty setup with a
        /// null <see cref="SchoolTermSetup.SavedByName"/> when the family never
        /// chose dates (the edit precedent: a saved nothing reads the same as
        /// not reachable) or on any error (logged, never thrown).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<SchoolTermSetup?> GetSetupAsync(
            CancellationToken ct = default);

        /// <summary>
        /// Save the family's refresh dates (family-owned domain data;
        /// Monday-normalise before calling — callers own the normalisation
        /// policy, the repository stores exactly what it's given, in order).
        /// UI thread (marshals to it internally). The write path
        /// records an internal failure rather than throwing for RLS
        /// rejects and transport errors alike; a deployment where the v40
        /// column doesn't exist yet fails the same quiet way (the lazy
        /// migration's day-1 window).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SaveFamilyTermStartsAsync(IReadOnlyList<DateOnly> starts,
            CancellationToken ct = default);

    }
}
