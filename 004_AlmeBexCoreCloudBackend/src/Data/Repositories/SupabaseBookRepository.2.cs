using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Diffs;
using AlmeBex.Core.CloudBackend.Data.Supabase.Diffs;
using AlmeBex.Core.CloudBackend.Data.Supabase.Sync;
using AlmeBex.Core.CloudBackend.Data.Supabase.Wire;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Sync;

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
    }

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
                // A row removed between the event and this read throws here instead of applying
                // the payload record.
                var r = await _supabase.From<SupabaseBookRow>().Where(x => x.PostgresId == pgId).Single();
                if (r == null) throw new InvalidOperationException($"book pg_id={pgId} not found in realtime diff");
                BookDiff.Apply(r);
            }, deletePostgresId: pgId =>
            {
                BookDiff.ApplyDeleteByPgId(pgId);
            });

    public async Task<IReadOnlyList<Book>> GetAllAsync(Guid familyId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseBookRow>().Get(ct);
        return response.Models.Select(row => row.ToDomain()).ToList();
    }

    public Task<IReadOnlyList<Book>> SearchAsync(Guid familyId, BookFilter filter, CancellationToken ct = default) =>
        BookSearchDispatch.SearchAsync(familyId, filter, ct);

    public async Task<Book?> TryGetAsync(Guid bookId, CancellationToken ct = default)
    {
        // Only the first matching row is used; no match yields null.
        var response = await _supabase.From<SupabaseBookRow>().Where(x => x.Id == bookId).Get(ct);
        return response.Models.FirstOrDefault() is { } row ? row.ToDomain() : null;
    }

    public async Task<Guid> AddAsync(NewBookDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Returning the representation makes the server send back the inserted row, which is the
        // only source of the generated Id.
        var response = await _supabase.From<SupabaseBookRow>().Insert(SupabaseBookRow.FromDraft(draft), new QueryOptions { Returning = QueryOptions.ReturnType.Representation }, ct);
        var id = response.Models.FirstOrDefault()?.Id ?? Guid.Empty;
        // An empty Guid means no row came back, so the insert is treated as failed.
        if (id != Guid.Empty) return id;

        throw new InvalidOperationException("No row returned from insert books.");
    }

    public async Task<BookDeletionResult> SoftDeleteAsync(Guid bookId, CancellationToken ct = default)
    {
        // The row is kept and only stamped with a UTC time; duplicate checks skip rows whose
        // DeletedAt is set.
        var deletedAt = DateTimeOffset.UtcNow;
        var response = await _supabase.From<SupabaseBookRow>()
            .Where(row => row.Id == bookId)
            .Set(row => row.DeletedAt!, deletedAt)
            .Update(cancellationToken: ct);
        // A missing response or 204 No Content is taken to mean no row matched, and the result
        // reports nothing deleted.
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

        // The full row is read, patched in memory and written back whole, so fields outside the
        // patch are sent with the values read here.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyPatch(SupabaseBookRow existing, BookMetadataPatch patch)
    {
        // A null patch field means leave unchanged, so this patch can never set a column back to
        // null.
        if (patch.LooksLikeIsbn is not null) existing.LooksLikeIsbn = patch.LooksLikeIsbn;
        if (patch.IsbnLookupVetoed is not null) existing.IsbnLookupVetoed = patch.IsbnLookupVetoed.Value;
        if (patch.LooksLikeRestricted is not null) existing.LooksLikeRestricted = patch.LooksLikeRestricted.Value;
        if (patch.Isbn is not null) existing.Isbn = patch.Isbn;
        if (patch.Extension is not null) existing.Extension = patch.Extension;
        if (patch.TotalPagesInFile is not null) existing.TotalPagesInFile = patch.TotalPagesInFile;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<DuplicateCheckResult> CheckDuplicateAsync(Guid familyId, string? contentHash, string? coverPHash, CancellationToken ct = default)
    {
        // With neither hash there is nothing to compare, so no query is made and no duplicate is
        // reported.
        if (contentHash == null && coverPHash == null) return new DuplicateCheckResult(false, false);

        var query = _supabase.From<SupabaseBookRow>()
            .Where(r => r.DeletedAt == null);
        // When both hashes are given, a row must match both to count.
        if (contentHash != null) query = query.Where(r => r.FirstPageContentHash == contentHash);
        if (coverPHash != null) query = query.Where(r => r.CoverImagePhash == coverPHash);

        var match = (await query.Get(ct)).Models.FirstOrDefault();
        // The second flag compares cover hashes exactly. For example, with only contentHash given
        // and a match whose cover hash is non-null, the result is (true, false).
        return match is null ? new DuplicateCheckResult(false, false) : new DuplicateCheckResult(true, match.CoverImagePhash == coverPHash);
    }
}
