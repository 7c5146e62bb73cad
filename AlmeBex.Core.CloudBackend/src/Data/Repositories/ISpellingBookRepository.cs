using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Cadence dates and reader assignment for spelling books (v27) — the
    /// per-(reader, book) data. Set dates are public: board-side
    /// <c>can_access_reader</c> RLS covers this table itself (v30 swap).
    /// Every method marshals to the main thread — call only from the UI
    /// thread. A repository is cheap —
    /// <see cref="CloudBackendServices.Get{TRepo}"/> builds a fresh one from
    /// the client's current (authenticated) state.
    /// </summary>
    public interface ISpellingBookRepository
    {
        /// <summary>Max set date per section for one (reader, book) pair,
        /// newest set date first. Sections never set are absent.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyDictionary<int, DateOnly>> GetSectionDatesAsync(System.Guid bookId,
            CancellationToken ct = default);
        /// <summary>Set or clear (null <paramref name="testDate"/>)
        /// one section's latest date for the calling reader.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetSectionDateAsync(System.Guid bookId, int sectionIndex, DateOnly? testDate,
            CancellationToken ct = default);

        /// <summary>
        /// Which of this account's readers a book is assigned to (empty =
        /// all). Plain SELECT under RLS.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<System.Guid>> GetAssignedReaderIdsAsync(System.Guid bookId,
            CancellationToken ct = default);

        /// <summary>
        /// Replace the book's assignment wholesale — the
        /// <c>set_spelling_book_readers</c> RPC (v28 round-13 conflict
        /// gate; v33 grant gate for teachers).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetAssignedReadersAsync(System.Guid bookId, IReadOnlyCollection<System.Guid> readerIds,
            CancellationToken ct = default);

        /// <summary>
        /// Books the reader has sessions on (the per-reader quiz roster: a
        /// student re-takes only books someone assigned them a session for).
        /// Plain SELECT under RLS; empty on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<System.Guid>> GetAssignedBookIdsForReaderAsync(
            System.Guid readerId, CancellationToken ct = default);

    }
}
