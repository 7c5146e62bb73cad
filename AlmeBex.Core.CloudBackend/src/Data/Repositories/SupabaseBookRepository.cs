/*
 * Reads and writes book records in the Supabase books table through the Postgrest client, stores
 * cover images through the blob service, and calls two database functions for atomic imports. The
 * queries carry no user or family condition beyond the filters shown, so the backend decides which
 * rows come back. Soft deletion only sets DeletedAt, and the library listing, duplicate check,
 * archive listing and restore all key on that column. The Changed event is raised from Realtime
 * notifications, after the changed row has been read again, and after a finished import.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Interfaces;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed book repository. Structured metadata lives in
/// the <c>books</c> table; the optional cover bytes are offloaded
/// to the <c>book-covers</c> Storage bucket.
/// </summary>
public sealed class SupabaseBookRepository : IBookRepository
{
    /// <summary>
    /// The Storage bucket holding offloaded cover bytes.
    /// </summary>
    private const string CoversBucket = "book-covers";

    /// <summary>
    /// Maximum number of attempts for a write that races with a concurrent
    /// writer before the underlying failure surfaces to the caller.
    /// </summary>
    private const int MaxWriteAttempts = 3;

    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly IBlobStorageService _blobs;
    private readonly ILogger<SupabaseBookRepository> _logger;

    /// <summary>
    /// The Realtime subscription is not opened here but handed to the gate as a factory, so the
    /// channel for every change type on the books table is created whenever the gate invokes it,
    /// with HandleRealtime as the callback.
    /// </summary>
    public SupabaseBookRepository(
        Client supabase,
        IAuthService auth,
        IBlobStorageService blobs,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseBookRepository> logger)
    {
        ArgumentNullException.ThrowIfNull(supabase);
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(blobs);
        ArgumentNullException.ThrowIfNull(realtimeGate);
        ArgumentNullException.ThrowIfNull(logger);

        _supabase = supabase;
        _auth = auth;
        _blobs = blobs;
        _logger = logger;

        realtimeGate.SubscribeInBackground("books", () =>
            _supabase.From<SupabaseBookRow>().On(PostgresChangesOptions.ListenType.All, HandleRealtime));
    }

    /// <summary>
    /// Raised with an Update that carries the re-read book, or with Empty when only a refresh can
    /// be signalled, as after deletes and finished imports.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<Book>>? Changed;

    /// <summary>
    /// Re-reads the changed row rather than trusting the Realtime payload
    /// record.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRealtime(
        IRealtimeChannel sender,
        PostgresChangesResponse change) =>
        RealtimeDispatch.Dispatch(
            change, BookDiff.Table, _logger, fetchByPostgresId: async pgId =>
            {
                // Realtime names the row by its numeric Postgres id, so the current row is fetched
                // by that id; if the row is gone by the time of this read, this throws instead of
                // raising a change.
                var r = await _supabase.From<SupabaseBookRow>().Where(x => x.PostgresId == pgId).Single();
                if (r == null) throw new InvalidOperationException($"book pg_id={pgId} not found in realtime diff");
                BookDiff.Apply(r);
            }, deletePostgresId: pgId =>
            {
                // A deleted row can no longer be read, so listeners get an Empty change and must
                // query again.
                BookDiff.ApplyDeleteByPgId(pgId);
            });

    public async Task<IReadOnlyList<Book>> GetForCurrentUserAsync(BookFilter? filter = null, CancellationToken ct = default)
    {
        // Soft-deleted books belong to the Archive, not the library.
        IPostgrestTable<SupabaseBookRow> query = _supabase.From<SupabaseBookRow>();
        // A null filter, or one whose IncludeArchived is unset or false, hides soft-deleted rows;
        // only an explicit true shows them.
        if (filter?.IncludeArchived != true) query = query.Where(x => x.DeletedAt == null);
        // ContentType adds an equality condition only when the filter sets one, and it combines
        // with the archive condition by AND.
        if (filter?.ContentType is { } contentType) query = query.Where(x => x.ContentType == contentType);
        var response = await query.Get(ct);
        return response.Models.Select(row => row.ToDomain()).ToList();
    }

    /// <summary>
    /// Runs the same query as GetForCurrentUserAsync, built from the filter alone.
    /// </summary>
    public Task<IReadOnlyList<Book>> SearchAsync(Guid familyId, BookFilter filter, CancellationToken ct = default) =>
        GetForCurrentUserAsync(filter, ct);

    public async Task<Book?> GetByIdAsync(Guid bookId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseBookRow>().Where(x => x.Id == bookId).Get(ct);
        // Get with FirstOrDefault is used instead of Single, so an unknown id gives null rather
        // than an error.
        return response.Models.FirstOrDefault() is { } row ? row.ToDomain() : null;
    }

    public async Task<Guid> CreateDraftAsync(NewBookDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Representation makes the insert return the stored row, which is where the generated Id
        // comes from; no returned row or an empty Guid counts as failure and throws.
        var response = await _supabase.From<SupabaseBookRow>().Insert(SupabaseBookRow.FromDraft(draft), new QueryOptions { Returning = QueryOptions.ReturnType.Representation }, ct);
        var id = response.Models.FirstOrDefault()?.Id ?? Guid.Empty;
        if (id != Guid.Empty) return id;

        throw new InvalidOperationException("No row returned from insert books.");
    }

    public async Task<BookDeletionResult> DeleteAsync(Guid bookId, CancellationToken ct = default)
    {
        // Soft delete: the row stays and only DeletedAt is set to now, which is what lets
        // RestoreAsync bring it back.
        var deletedAt = DateTimeOffset.UtcNow;
        var response = await _supabase.From<SupabaseBookRow>()
            .Where(row => row.Id == bookId)
            .Set(row => row.DeletedAt!, deletedAt)
            .Update(cancellationToken: ct);
        // A missing response message or a 204 No Content status is read as no row matched, for
        // example a book that is already removed; this is logged and reported as not deleted
        // instead of thrown.
        if (response.ResponseMessage is null || response.ResponseMessage.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            _logger.LogInformation("soft-delete of book {BookId} matched nothing; it is already gone", bookId);
            return new BookDeletionResult(false, false);
        }

        return new BookDeletionResult(true, false);
    }

    public async Task UpdateMetadataAsync(Guid bookId, BookMetadataPatch patch, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(patch);

        // Read-modify-write: the whole current row is fetched, patched in memory and sent back, so
        // every column, not only the patched ones, is written with the values read here. An
        // unknown id throws before anything is written.
        var current = await _supabase.From<SupabaseBookRow>().Where(x => x.Id == bookId).Get(ct);
        var row = current.Models.FirstOrDefault();
        if (row is null)
        {
            throw new InvalidOperationException($"Book not found: {bookId}");
        }

        ApplyPatch(row, patch);

        await _supabase.From<SupabaseBookRow>()
            .Update(row, cancellationToken: ct);
    }

    /// <summary>
    /// A null patch field means leave unchanged, so a patch can set values but can never clear one
    /// back to null; for example a patch with only Title set leaves every other column as it was
    /// read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyPatch(SupabaseBookRow existing, BookMetadataPatch patch)
    {
        if (patch.LooksLikeIsbn is not null) existing.LooksLikeIsbn = patch.LooksLikeIsbn;
        if (patch.IsbnLookupVetoed is not null) existing.IsbnLookupVetoed = patch.IsbnLookupVetoed.Value;
        if (patch.LooksLikeRestricted is not null) existing.LooksLikeRestricted = patch.LooksLikeRestricted.Value;
        if (patch.Isbn is not null) existing.Isbn = patch.Isbn;
        if (patch.Extension is not null) existing.Extension = patch.Extension;
        if (patch.TotalPagesInFile is not null) existing.TotalPagesInFile = patch.TotalPagesInFile;
        if (patch.Title is not null) existing.Title = patch.Title;
        if (patch.Author is not null) existing.Author = patch.Author;
        if (patch.Summary is not null) existing.Summary = patch.Summary;
        if (patch.TitleTranslated is not null) existing.TitleTranslated = patch.TitleTranslated;
        if (patch.ContentType is not null) existing.ContentType = patch.ContentType.Value;
    }

    /// <summary>
    /// With both hashes null nothing can match and no duplicate is reported. Otherwise each given
    /// hash adds an equality condition on live rows, so when both are given a row must match both.
    /// The second flag compares the match's CoverPHash with the argument, so with only contentHash
    /// given it is true only when the matched row's CoverPHash is null too.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<DuplicateCheckResult> CheckDuplicateAsync(string? contentHash, string? coverPHash, CancellationToken ct = default)
    {
        if (contentHash == null && coverPHash == null) return new DuplicateCheckResult(false, false);

        var query = _supabase.From<SupabaseBookRow>()
            .Where(r => r.DeletedAt == null);
        if (contentHash != null) query = query.Where(r => r.ContentHash == contentHash);
        if (coverPHash != null) query = query.Where(r => r.CoverPHash == coverPHash);

        var match = (await query.Get(ct)).Models.FirstOrDefault();
        return match is null ? new DuplicateCheckResult(false, false) : new DuplicateCheckResult(true, match.CoverPHash == coverPHash);
    }

    public async Task UpdatePageTextAsync(Guid pageId, string referenceText, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabasePageRow>()
            .Where(x => x.Id == pageId)
            .Set(x => x.ReferenceText!, referenceText)
            .Set(x => x.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        // Existence is judged from the rows the update returns: zero rows means the id matched
        // nothing, and the method throws.
        if (response.Models.Count == 0) throw new InvalidOperationException($"Page not found: {pageId}");
    }

    public async Task<AtomicImportCreation> ImportAtomicAsync(AtomicBookImport import, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(import);
        var metadata = import.InitialMetadata;
        // Arguments are passed by the function's parameter names, and the caller chooses BookId,
        // which is also what this method returns. The reply is read as a JSON string: only
        // "existing" maps to Existing, while any other string, a JSON null, or missing content
        // (read as null) maps to Created.
        var response = await _supabase.Rpc("import_book_atomic", new Dictionary<string, object?>
        {
            ["p_book_id"] = import.BookId,
            ["p_title"] = metadata.Title,
            ["p_language"] = import.Language,
            ["p_source_filename"] = metadata.SourceFilename,
            ["p_extension"] = metadata.Extension,
            ["p_looks_like_isbn"] = metadata.LooksLikeIsbn,
            ["p_total_pages_in_file"] = import.PageCount,
        });
        // The function answers "created" or "existing".
        var status = System.Text.Json.JsonSerializer.Deserialize<string>(response.Content ?? "null") == "existing"
            ? ImportCreationStatus.Existing
            : ImportCreationStatus.Created;
        _logger.LogInformation("import book {BookId} {Status} phoneticAid={PhoneticAid}", import.BookId, status, import.HasPhoneticAid);
        return new AtomicImportCreation(import.BookId, status);
    }

    public async Task FinishAtomicImportAsync(Guid bookId, int pageCount, CancellationToken ct = default)
    {
        await _supabase.Rpc("finish_book_import", new Dictionary<string, object?>
        {
            ["p_book_id"] = bookId,
            ["p_page_count"] = pageCount,
        });
        // Raised here directly with Empty, so listeners reload without waiting for a Realtime
        // notification.
        Changed?.Invoke(this, RepositoryChangedEventArgs<Book>.Empty);
    }

    public async Task PublishAsync(Guid bookId, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // All three columns get the same timestamp; an unknown id matches no row and nothing is
        // reported.
        await _supabase.From<SupabaseBookRow>()
            .Where(x => x.Id == bookId)
            .Set(x => x.Status, BookStatus.Published)
            .Set(x => x.PublishedAt!, now)
            .Set(x => x.UpdatedAt, now)
            .Update(cancellationToken: ct);
    }

    public async Task<string> SetCoverAsync(Guid bookId, Stream coverImage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(coverImage);
        // The row is read first because its FamilyId is part of the storage key: family F and book
        // B give book-covers/F/B, so a later cover for the same book uploads to the same key.
        var row = await _supabase.From<SupabaseBookRow>().Where(x => x.Id == bookId).Single(ct)
            ?? throw new InvalidOperationException($"Book not found: {bookId}");

        var path = await _blobs.UploadAsync($"{CoversBucket}/{row.FamilyId}/{bookId}", coverImage, "image/jpeg", ct);
        // The row changes only after the upload has returned, storing the path UploadAsync gave
        // back and clearing CoverIsDefault; that same path is the method's result.
        await _supabase.From<SupabaseBookRow>()
            .Where(x => x.Id == bookId)
            .Set(x => x.CoverBlobPath!, path)
            .Set(x => x.CoverIsDefault, false)
            .Set(x => x.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        return path;
    }

    /// <summary>
    /// The DeletedAt != null condition makes restoring a live book a no-op, so its UpdatedAt is not
    /// touched.
    /// </summary>
    public async Task RestoreAsync(Guid bookId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseBookRow>()
            .Where(x => x.Id == bookId && x.DeletedAt != null)
            .Set(x => x.DeletedAt!, null)
            .Set(x => x.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);

    public async Task<IReadOnlyList<Book>> GetArchivedForCurrentUserAsync(CancellationToken ct = default)
    {
        // Newest deletions come first, by DeletedAt descending.
        var response = await _supabase.From<SupabaseBookRow>()
            .Where(x => x.DeletedAt != null)
            .Order(x => x.DeletedAt!, Constants.Ordering.Descending)
            .Get(ct);
        return response.Models.Select(row => row.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<Book>> GetForGrantedReadersAsync(CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseGrantedBookRow>().Get(ct);
        return response.Models.Select(row => row.ToDomain()).ToList();
    }

    /// <summary>Where re-read book rows go: to the listeners of <see cref="Changed"/>.</summary>
    private BookChanges BookDiff => new(this);

    /// <summary>
    /// Value wrapper that holds the repository so the Realtime callbacks can raise its Changed
    /// event; its only state is that reference, so a fresh copy for each BookDiff access costs
    /// nothing. Table is the name handed to RealtimeDispatch.
    /// </summary>
    private readonly record struct BookChanges(SupabaseBookRepository Owner)
    {
        public string Table => "books";

        /// <summary>
        /// The Update is keyed by the row's Guid Id, not by the numeric Postgres id the event
        /// carried.
        /// </summary>
        public void Apply(SupabaseBookRow row) =>
            Owner.Changed?.Invoke(Owner, RepositoryChangedEventArgs<Book>.Update(row.Id, row.ToDomain()));

        /// <summary>A delete event names only the numeric id, so listeners re-query.</summary>
        public void ApplyDeleteByPgId(long pgId) =>
            Owner.Changed?.Invoke(Owner, RepositoryChangedEventArgs<Book>.Empty);
    }
}

/// <summary>
/// Rows of the <c>granted_reader_books</c> view: live books of the families whose readers the caller
/// holds an active access grant for.
/// </summary>
[Supabase.Postgrest.Attributes.Table("granted_reader_books")]
internal sealed class SupabaseGrantedBookRow : SupabaseBookRow;
