using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed class SupabasePageRepository : IPageRepository
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabasePageRepository> _logger;

    /// <summary>
    /// Hands the gate a delegate that listens for every change type on the pages table and routes
    /// each change to HandleRealtime.
    /// </summary>
    public SupabasePageRepository(Client supabase, IAuthService auth, IRealtimeConnectionGate realtimeGate, ILogger<SupabasePageRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;

        realtimeGate.SubscribeInBackground("pages", () =>
            _supabase.From<SupabasePageRow>().On(PostgresChangesOptions.ListenType.All, HandleRealtime));
    }

    public event EventHandler<RepositoryChangedEventArgs<Page>>? Changed;

    /// <summary>
    /// Fetches only book_id for rows whose book is in the list and tallies them on the client;
    /// TryGetValue starts an unseen book at 0. Books with no pages are absent from the result
    /// rather than zero: rows A, A, B give {A: 2, B: 1}.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetPageCountsAsync(
    IReadOnlyCollection<Guid> bookIds, CancellationToken ct = default)
{
        var ids = new List<object?>(bookIds.Cast<object?>());
        var counts = new Dictionary<Guid, int>();
        var response = await _supabase
            .From<SupabasePageRow>()
            .Select(row => new object[] { row.BookId })
            .Filter("book_id", Supabase.Postgrest.Constants.Operator.In, ids)
            .Get(ct);
        foreach (var row in response.Models)
        {
            counts.TryGetValue(row.BookId, out var current);
            counts[row.BookId] = current + 1;
        }
        return counts;
    }

    /// <summary>
    /// Ordered by page_number, so index i holds the page expected at number i + 1;
    /// InsertPageAtAsync and MovePageAsync rely on this.
    /// </summary>
    public async Task<IReadOnlyList<Page>> GetForBookAsync(Guid bookId, CancellationToken ct = default)
    {
        var response = await _supabase
            .From<SupabasePageRow>()
            .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString())
            .Order("page_number", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get(ct);
        return response.Models.Select(static row => row.ToDomain()).ToArray();
    }

    /// <summary>
    /// Starts the row at version 1 and returns the id from the row the server sends back; Single
    /// throws unless exactly one row comes back.
    /// </summary>
    public async Task<Guid> CreateAsync(Guid bookId, int pageNumber, string? referenceText, string? imageBlobPath, string? textSource = null, CancellationToken ct = default)
    {
        var row = new SupabasePageRow
        {
            Id = Guid.NewGuid(),
            BookId = bookId,
            PageNumber = pageNumber,
            ImageBlobPath = imageBlobPath,
            ReferenceText = referenceText,
            TextSource = textSource,
            UpdatedAt = DateTimeOffset.UtcNow,
            Version = 1
        };
        var response = await _supabase.From<SupabasePageRow>().Insert(row, cancellationToken: ct);
        return response.Models.Single().Id;
    }

    /// <summary>
    /// Writes only page_number and updated_at, with no version check or bump, so renumbering never
    /// conflicts with a content edit.
    /// </summary>
    public async Task UpdatePositionAsync(Guid pageId, int newPosition, CancellationToken ct = default) =>
        await _supabase
            .From<SupabasePageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, pageId.ToString())
            .Set(r => r.PageNumber, newPosition)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);

    /// <summary>
    /// Overwrites image path and reference text with no version check; the ! operators only silence
    /// nullable warnings, so nulls are passed to Set as given.
    /// </summary>
    public async Task UpdateImageAsync(Guid pageId, string? imageBlobPath, string? referenceText, CancellationToken ct = default) =>
        await _supabase
            .From<SupabasePageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, pageId.ToString())
            .Set(r => r.ImageBlobPath!, imageBlobPath!)
            .Set(r => r.ReferenceText!, referenceText!)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);

    public async Task DeleteAsync(Guid pageId, CancellationToken ct = default)
    {
        var row = new SupabasePageRow { Id = pageId };
        await _supabase.From<SupabasePageRow>().Delete(row, cancellationToken: ct);
    }

    /// <summary>
    /// Matches only while the stored version equals expectedVersion, writes the text columns as
    /// given, null included, and bumps the version. With expectedVersion 4 a successful write
    /// returns 5; if another writer has already made it 5, nothing matches and the method throws,
    /// quoting version 5.
    /// </summary>
    public async Task<int> UpdateContentAsync(Guid pageId, int expectedVersion, string? referenceText,
        string? pinyin, string? englishTranslation, bool? skipped = null, string? textSource = null, string? printedPinyin = null,
        CancellationToken ct = default)
    {
        var query = _supabase
            .From<SupabasePageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, pageId.ToString())
            .Filter("version", Supabase.Postgrest.Constants.Operator.Equals, expectedVersion.ToString())
            .Set(r => r.ReferenceText!, referenceText!)
            .Set(r => r.Pinyin!, pinyin!)
            .Set(r => r.EnglishTranslation!, englishTranslation!)
            .Set(r => r.PrintedPinyin!, printedPinyin!)
            .Set(r => r.TextSource!, textSource!)
            .Set(r => r.Version, expectedVersion + 1)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow);
        // Skipped is written only when a value is given, so null keeps the stored flag.
        if (skipped.HasValue)
        {
            query = query.Set(r => r.Skipped, skipped.Value);
        }
        var response = await query.Update(cancellationToken: ct);
        var updated = response.Models.FirstOrDefault();
        if (updated is not null)
            return updated.Version;

        // The update matched nothing, so the row is read again to tell a missing page from a
        // version conflict.
        var current = await _supabase
            .From<SupabasePageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, pageId.ToString())
            .Single(ct);
        if (current is null)
            throw new InvalidOperationException($"Page {pageId} was not found.");
        throw new InvalidOperationException(
            $"Page {pageId} was changed by someone else (version {current.Version}, expected {expectedVersion}).");
    }

    /// <summary>
    /// Writes the authored text alone, under the same version check as <see cref="UpdateContentAsync"/>.
    /// </summary>
    public async Task<int> UpdateTextAsync(Guid pageId, int expectedVersion, string referenceText, CancellationToken ct = default)
    {
        // There is no follow-up read here: a missing page and a version mismatch both return no
        // rows and end in the same exception.
        var response = await _supabase
            .From<SupabasePageRow>()
            .Where(r => r.Id == pageId && r.Version == expectedVersion)
            .Set(r => r.ReferenceText!, referenceText)
            .Set(r => r.Version, expectedVersion + 1)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        return response.Models.FirstOrDefault()?.Version
            ?? throw new InvalidOperationException($"Page {pageId} was not found or was changed by someone else (expected version {expectedVersion}).");
    }

    /// <summary>
    /// Pages at and after <paramref name="position"/> move down one number; the new page takes
    /// number <paramref name="position"/> + 1.
    /// </summary>
    /// <summary>The rows go as one JSON array to <c>import_pages_atomic</c>, which writes them in one transaction.</summary>
    public async Task ImportBatchAtomicAsync(Guid bookId, ReplaceMode mode, IEnumerable<ImportedPageRow> pages, CancellationToken ct = default)
    {
        var rows = pages.Select(p => new Dictionary<string, object?>
        {
            ["page_number"] = p.PageNumber,
            ["image_blob_path"] = p.ImageBlobPath,
            ["original_ocr_text"] = p.OriginalOcrText,
            ["reference_text"] = p.ReferenceText,
            ["text_source"] = p.TextSource,
        }).ToList();
        // The rows travel as a JSON string in p_pages, and p_replace is true only for
        // ReplaceMode.Replace.
        await _supabase.Rpc("import_pages_atomic", new Dictionary<string, object?>
        {
            ["p_book_id"] = bookId,
            ["p_replace"] = mode == ReplaceMode.Replace,
            ["p_pages"] = System.Text.Json.JsonSerializer.Serialize(rows),
        });
        _logger.LogInformation("imported {Count} page rows into book {BookId} ({Mode})", rows.Count, bookId, mode);
    }

    /// <summary>
    /// Position is a zero-based index clamped to 0..count. Pages from the last one down to that
    /// index each get number index + 2, and the new page takes index + 1. With three pages and
    /// position 1, pages[2] becomes 4, pages[1] becomes 3 and the new page is 2.
    /// </summary>
    public async Task<Guid> InsertPageAtAsync(Guid bookId, int position, string referenceText, string imageBlobPath, CancellationToken ct = default)
    {
        var pages = await GetForBookAsync(bookId, ct);
        var at = Math.Clamp(position, 0, pages.Count);
        for (var i = pages.Count - 1; i >= at; i--)
            await UpdatePositionAsync(pages[i].Id, i + 2, ct);
        return await CreateAsync(bookId, at + 1, referenceText, imageBlobPath, null, ct);
    }

    /// <summary>Takes the page out of its book's order, puts it back at the index and renumbers from 1.</summary>
    public async Task MovePageAsync(Guid pageId, int newPosition, CancellationToken ct = default)
    {
        var moved = await _supabase.From<SupabasePageRow>().Where(r => r.Id == pageId).Single(ct)
            ?? throw new InvalidOperationException($"Page {pageId} was not found.");
        var pages = (await GetForBookAsync(moved.BookId, ct)).Where(p => p.Id != pageId).ToList();
        pages.Insert(Math.Clamp(newPosition, 0, pages.Count), moved.ToDomain());
        // Renumbers from 1, writing only pages whose number differs. Pages 1 to 4 with the fourth
        // moved to index 1 give the order p1, p4, p2, p3, so p4 becomes 2, p2 becomes 3, p3
        // becomes 4, and p1 is untouched.
        for (var i = 0; i < pages.Count; i++)
        {
            if (pages[i].PageNumber != i + 1) await UpdatePositionAsync(pages[i].Id, i + 1, ct);
        }
    }

    /// <summary>
    /// Swaps the picture, raises the image generation and clears the text read off the old picture.
    /// </summary>
    public async Task<int> UpdateImageAsync(Guid pageId, string imageBlobPath, CancellationToken ct = default)
    {
        // Reads the current image generation, then writes it plus one in a second request with no
        // version check. That request clears OCR text and pinyin but keeps the reference text;
        // generation 3 becomes 4, which is returned.
        var current = await _supabase.From<SupabasePageRow>().Where(r => r.Id == pageId).Single(ct)
            ?? throw new InvalidOperationException($"Page {pageId} was not found.");
        var generation = current.ImageGeneration + 1;
        await _supabase
            .From<SupabasePageRow>()
            .Where(r => r.Id == pageId)
            .Set(r => r.ImageBlobPath!, imageBlobPath)
            .Set(r => r.ImageGeneration, generation)
            .Set(r => r.OriginalOcrText!, null)
            .Set(r => r.Pinyin!, null)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        return generation;
    }

    /// <summary>
    /// Each realtime change becomes one Changed event; event types other than insert, update and
    /// delete raise nothing.
    /// </summary>
    private void HandleRealtime(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        switch (change.EventType)
        {
            case Supabase.Realtime.Constants.EventType.Delete:
                var deletedRow = change.Model<SupabasePageRow>();
                // The id comes from the old record when one is present, else from the change's
                // model.
                var oldDeletedId = change.OldModel<SupabasePageRow>()?.Id ?? deletedRow.Id;
                Changed?.Invoke(this, RepositoryChangedEventArgs<Page>.Delete(oldDeletedId));
                break;
            case Supabase.Realtime.Constants.EventType.Update:
                var newRow = change.Model<SupabasePageRow>();
                Changed?.Invoke(this, RepositoryChangedEventArgs<Page>.Update(newRow.Id, newRow.ToDomain()));
                break;
            case Supabase.Realtime.Constants.EventType.Insert:
                var insertedRow = change.Model<SupabasePageRow>();
                Changed?.Invoke(this, RepositoryChangedEventArgs<Page>.Create(insertedRow.Id, insertedRow.ToDomain()));
                break;
        }
    }
}
