using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// One graded section check: scored on whichever device ran it
    /// (e-ink or the cloud-backend-pointed RIOT emulator), stored as the
    /// card (mode/title/section/mark/max_marks) plus one row per word with
    /// its marks and typed rationale. <see cref="GetRunsForUserAsync"/> is the
    /// former Board's per-student read; <see cref="QueryAsync"/> the teacher-
    /// facing dashboard read (v29). RLS scopes reads to the user's own runs
    /// (parent/kid on the same account); teachers read via a per-(reader)
    /// get_reader_recall_checks RPC (v29) rather than the table directly;
    /// DELETE is RPC-gated to parents (admins excluded). Every method marshals
    /// to the main thread — call only from the UI thread. A repository is
    /// cheap — <see cref="CloudBackendServices.Get{TRepo}"/> builds a fresh
    /// one from the client's current (authenticated) state.
    /// </summary>
    public interface IRecallCheckRepository
    {
        /// <summary>Append one run card and its word rows. Needs an
        /// authenticated session — RLS pins user_id (and device_id, in the
        /// calling codepath) to auth UID.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task RecordAsync(Models.RecallCheckRun run,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Raw runs for one account, newest first — insufficient-basis
        /// attempts included; filtering to completed runs is the caller's
        /// job. Main thread only (marshals to it internally). Empty result on
        /// error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.RecallCheckRun>> GetRunsForUserAsync(
            Guid userId, int limit, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Runs for the parent results-dashboard "assessments" carousel card,
        /// newest first. Omit <paramref name="userId"/> for all of the
        /// account's (active reader + other readers + compare readers) runs;
        /// pass it to narrow to one. Main thread only (marshals to it
        /// internally). Empty result on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.RecallCheckRun>> QueryAsync(
            Guid? userId, Guid? bookId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Delete a whole run — the card row; the per-word child rows cascade
        /// (schema v22). Parent-only: the DeleteRecallCheckRun RPC (SECURITY
        /// INVOKER) refuses a grant-gated teacher/admin session ("parent access
        /// only"). Used by the audio-storage reclaim for
        /// check runs older than a month — deleting the row cascades the
        /// clips it references for deletion.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task DeleteAsync(Guid runId, System.Threading.CancellationToken ct = default);
    }
}
