using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Page rows of a book: reads, appends, positional insert and move, image swaps, and text edits
/// guarded by an optimistic version check. Order is kept by a server-side fractional sort key, so
/// the positions passed in are indices, not stored keys.
/// </summary>
public interface IPageRepository
{
    /// <summary>
    /// All pages of one book. InsertPageAtAsync and MovePageAsync can rebalance sort keys on the
    /// server, so re-fetch instead of patching a cached order by hand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Page>> GetForBookAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Per-book page counts for a set of books in ONE cheap
    /// `select=book_id` query (server-side RLS-filtered to the caller's
    /// families). The books-next-to-pages structure means every book's
    /// pages live in the same table; the catalog tile needs only the
    /// number, so this avoids `Select=*` bloat and gives the page-count
    /// chip a single async fetch per visible page of books. Books with
    /// zero pages are absent from the result — caller treats missing as
    /// zero. Refactor of step 4 of
    /// notes/book-editor/book-editor-min-viable-flow.md.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyDictionary<Guid, int>> GetPageCountsAsync(
        IReadOnlyCollection<Guid> bookIds,
        CancellationToken ct = default);

    /// <summary>
    /// Append a new page at the end of a book. <paramref name="referenceText"/>
    /// per migration 039 holds the non-authoritative ASR-derived transcript
    /// seed; pass null/whitespace to leave the column empty for retake-scan
    /// flows that overwrite it via the
    /// <see cref="PageExtractionSources.AppRecognized"/> PATCH path. Caller
    /// must already own the book.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> CreateAsync(Guid bookId, int pageNumber, string referenceText,
        string imageBlobPath, string textSource = null, CancellationToken ct = default);

    /// <summary>
    /// Writes one batch of an import's page rows in one call (<c>import_pages_atomic</c>): all of
    /// them or none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task ImportBatchAtomicAsync(Guid bookId, ReplaceMode mode, IEnumerable<ImportedPageRow> pages,
        CancellationToken ct = default);

    /// <summary>
    /// Inserts a new page at <paramref name="position"/> (0 = before page 1).
    /// Server computes a fractional <c>sort_key_midpoint</c> between neighbours
    /// and runs a rebalance cascade when the gap collapses (see migration 020).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> InsertPageAtAsync(Guid bookId, int position, string referenceText,
        string imageBlobPath, CancellationToken ct = default);

    /// <summary>
    /// Moves an existing page to <paramref name="newPosition"/> within its book.
    /// Server-side recomputes the midpoint key, rebalances if needed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task MovePageAsync(Guid pageId, int newPosition, CancellationToken ct = default);

    /// <summary>
    /// Atomically swaps the blob path on a page, bumping <c>image_generation</c>
    /// and clearing stale ASR/pinyin so the server's redo-reference pipeline
    /// recomputes them. Returns the new generation so callers can bust their
    /// local cache.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<int> UpdateImageAsync(Guid pageId, string imageBlobPath, CancellationToken ct = default);

    /// <summary>
    /// In-place PATCH on <c>reference_text</c> (the authored sentence) with an
    /// optimistic-lock check against <see cref="Page.Version"/>. Book-level
    /// <c>edit_status</c> is NOT changed by this method — it has its own
    /// explicit commit endpoint. Throws
    /// <see cref="AlmeBex.Core.CloudBackend.Transport.SupabaseHttpException"/> with status
    /// 409 ("version_conflict") if another client already advanced the page.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<int> UpdateTextAsync(Guid pageId, int expectedVersion, string referenceText,
        CancellationToken ct = default);

    /// <summary>
    /// Authored-editor save path: writes reference_text + pinyin +
    /// english_translation atomically with an optimistic-lock guard. Callers
    /// hit this from StoryReviewActivity once the parent finishes auditing
    /// AI-generated content. Returns the new version.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<int> UpdateContentAsync(Guid pageId, int expectedVersion, string referenceText,
        string pinyin, string englishTranslation,
        bool? skipped = null, string textSource = null, string printedPinyin = null,
        CancellationToken ct = default);

    /// <summary>
    /// Hard delete of a page row. Only valid while the parent book's
    /// edit_status is true (enforced by an RLS policy and a migration trigger).
    /// Always hard-deletes regardless of build flavor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid pageId, CancellationToken ct = default);

    /// <summary>
    /// Raised with the page wrapped in RepositoryChangedEventArgs. UpdateTextAsync and
    /// UpdateContentAsync return a new version. A handler holding an older Page must take the new
    /// version before its next edit, or that write fails with 409.
    /// </summary>
    event EventHandler<RepositoryChangedEventArgs<Page>> Changed;
}
