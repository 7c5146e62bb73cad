using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Book access for the library: reads, draft creation, metadata and page-text edits, publishing,
/// duplicate checks, cover upload, and the soft-delete, restore and archive lifecycle. None of the
/// reads take a family id, because RLS does the family scoping.
/// </summary>
public interface IBookRepository
{
    /// <summary>
    /// One book by id, with no family parameter. RLS on the server decides which rows are visible,
    /// not this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Book> GetByIdAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// All books the current user can read — RLS already filters to the user's
    /// family. Callers can pass an optional filter to narrow by category etc.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Book>> GetForCurrentUserAsync(BookFilter filter = null, CancellationToken ct = default);

    /// <summary>
    /// Creates an ai_generated book + draft version + first page in one round trip.
    /// Returns the new book_id. Subsequent pages get added via PageRepository.CreateAsync.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> CreateDraftAsync(NewBookDraft draft, CancellationToken ct = default);

    /// <summary>
    /// Makes an imported book under <see cref="AtomicBookImport.BookId"/> in the caller's family, as a
    /// draft without pages (<c>import_book_atomic</c>). A repeated call for the same id reports
    /// <see cref="ImportCreationStatus.Existing"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<AtomicImportCreation> ImportAtomicAsync(AtomicBookImport import, CancellationToken ct = default);

    /// <summary>Stamps the imported book's page count once every page batch is written.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task FinishAtomicImportAsync(Guid bookId, int pageCount, CancellationToken ct = default);

    /// <summary>
    /// Library manager only — RLS enforces. Edit approval panel uses this when
    /// approving an edit request.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateMetadataAsync(Guid bookId, BookMetadataPatch patch, CancellationToken ct = default);

    /// <summary>
    /// Book-editor page text writer. Edits the live `pages.reference_text`
    /// directly without bumping `book_versions.version_number` — text edits
    /// are continuous polish on the current version, not a new versioned
    /// release. Backed by the `update_page_text` RPC in
    /// deploy/migrations/029_book_edit_page_text_rpc.sql (mirrors PageRepository's
    /// existing PATCH-style writer; the direct edit path bypasses the
    /// edit_requests moderation queue). Throws NotFoundException when no
    /// page with the given id exists and PermissionDeniedException when the
    /// caller doesn't own the book.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdatePageTextAsync(Guid pageId, string referenceText, CancellationToken ct = default);

    /// <summary>Sets is_published=true on the book row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task PublishAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Two-phase duplicate lookup — text first, then optional cover pHash fallback.
    /// Either input may be null/empty (Vision might not have run if the cover
    /// was malformed; the text hash may not be available if no pages were scanned).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<DuplicateCheckResult> CheckDuplicateAsync(string contentHash, string coverPHash, CancellationToken ct = default);

    /// <summary>
    /// Stamps `books.cover_image_path` after uploading the cover JPEG during
    /// DraftCreationSheet. Streamed because covers can run several MB at full
    /// resolution and we don't want the whole thing buffered in memory.
    /// Throws NotFoundException if the book doesn't exist.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<string> SetCoverAsync(Guid bookId, Stream coverImage, CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes by default — stamps <c>deleted_at = now()</c> so the
    /// book drops out of the active library but remains recoverable from
    /// the Archive (see <see cref="RestoreAsync"/>). When the configured
    /// purge window has already elapsed since <c>updated_at</c>, the
    /// service immediately purges the underlying blobs (PDF + pages +
    /// cover) and returns a result whose <c>CoverBlobPath</c> /
    /// <c>PdfBlobPath</c> the caller can drop from ImageCache /
    /// PdfBlobCache.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<BookDeletionResult> DeleteAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Reverses a soft-delete by clearing <c>deleted_at</c>. No-op when
    /// the row isn't soft-deleted (idempotent so retry-after-crash works).
    /// Refuses to act after the purge window has elapsed — the blobs are
    /// already gone, so a "restored" book would render light blob_url /
    /// cover_url references that 404 anyway. Throws InvalidOperation
    /// when the window has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task RestoreAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Library Manager only — returns books where <c>deleted_at IS NOT NULL</c>
    /// for the caller's family, ordered by deletion time descending. RLS
    /// already filters to the caller's family; no client-side filter needed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Book>> GetArchivedForCurrentUserAsync(CancellationToken ct = default);

    /// <summary>
    /// Books in *other* families that this family has been granted access
    /// to via the <c>family_book_visibility</c> join table (offline-download-
    /// spec.md Gap B). RLS already filters to grants the caller's family
    /// has, so the result never includes other-family leakage. The cloud
    /// join + select narrows the columns to what the catalog browse needs
    /// so the shared-grants section renders without an extra per-book
    /// fetch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Book>> GetForGrantedReadersAsync(CancellationToken ct = default);

    /// <summary>
    /// Raised with the changed Book wrapped in RepositoryChangedEventArgs. Publish, metadata patch,
    /// delete and restore all change rows that subscribers may already hold in a list.
    /// </summary>
    event EventHandler<RepositoryChangedEventArgs<Book>> Changed;
}
