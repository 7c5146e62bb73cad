using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Which words a reader skips when they master a book's words one by one —
    /// the reader's own intent, synced (schema v34) so it survives reinstall and
    /// reaches teachers (the OverComing allocation-PDF contract reads it). The
    /// queue itself stays local and recomputable; this is the one piece that
    /// isn't. <see cref="GetSkippedKeysAsync"/> is the queue's set-difference
    /// read; <see cref="GetSkippedAsync"/> keeps the stored word text for display
    /// (a library refresh can orphan a key). Skipped words stay in the library
    /// and can always be mastered or un-skipped later. Every method marshals to
    /// the main thread — call only from the UI thread. A repository is cheap —
    /// <see cref="CloudBackendServices.Get{TRepo}"/> builds a fresh one from the
    /// client's current (authenticated) state.
    /// </summary>
    public interface ISkippedWordRepository
    {
        /// <summary>The normalised keys for one of a reader's books. Main thread
        /// only (marshals to it internally). Empty on error (logged).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlySet<string>> GetSkippedKeysAsync(System.Guid readerId, System.Guid bookId,
            CancellationToken ct = default);

        /// <summary>The skips with their stored word text. Main thread only
        /// (marshals to it internally). Empty on error (logged).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<SkippedWordEntry>> GetSkippedAsync(
            System.Guid readerId, System.Guid bookId, CancellationToken ct = default);

        /// <summary>Pending books-created-this-month proposals for one book
        /// (approval flow, schema v45): the teacher's unapproved
        /// skip intent awaiting a parent's assent, which the queue simply
        /// doesn't honour until it's approved. Main thread only (marshals to
        /// it internally). Empty on error (logged).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<SkipProposal>> GetProposalsForBookAsync(
            System.Guid bookId, CancellationToken ct = default);

        /// <summary>
        /// Insert-or-update a skip (upsert, PK = reader + book + word_key).
        /// <paramref name="approved"/> (schema v45): a teacher's skip
        /// lands unapproved (a "proposal") and the record is non-granular (the
        /// whole list can be rejected in one action); a
        /// parent's skip is already approved. UI thread; main thread only.
        /// Throws on error (hooked path never calls it).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SkipAsync(System.Guid readerId, System.Guid bookId, string wordText,
            bool approved, CancellationToken ct = default);

        /// <summary>Approve a pending skip — board-only from its side
        /// (contract: its caller is a guard = parent RPC). Main thread only
        /// (marshals to it internally). Throws on error (the VM catches and
        /// records).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task ApproveAsync(System.Guid readerId, System.Guid bookId, string wordText,
            CancellationToken ct = default);

        /// <summary>Un-skip a word: delete the row. UI thread; main thread only.
        /// Throws on error (hooked path never calls it).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task UnskipAsync(System.Guid readerId, System.Guid bookId, string wordText,
            CancellationToken ct = default);

        /// <summary>Raised after a skip, approval or un-skip changed what the reads return.</summary>
        event EventHandler? Changed;
    }
}
