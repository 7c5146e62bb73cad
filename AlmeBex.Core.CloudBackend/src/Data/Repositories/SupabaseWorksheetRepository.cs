/*
 * Keeps worksheet sessions and their chat messages in two Postgrest tables, stores page images in
 * a blob bucket, and maps rows to domain objects. Creating a session inserts the row first, then
 * uploads the pages, then overwrites the row's image fields with the returned URLs, reloads it and
 * raises SessionChanged. Create, update and delete raise SessionChanged after their table write;
 * adding pages or messages does not. Search loads the newest sessions and filters them in memory,
 * running one message query per candidate when a message filter is given. Status strings are
 * translated between the table and WorksheetOcrStatus.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Postgrest = Supabase.Postgrest;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;

using Supabase.Postgrest.Responses;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed <see cref="IWorksheetRepository"/>. Sessions live in
/// the <c>worksheet_sessions</c> table;
/// messages in <c>worksheet_messages</c>.
/// Page images are uploaded through <see cref="IBlobStorageService"/>.
/// </summary>
public sealed class SupabaseWorksheetRepository : IWorksheetRepository
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly IBlobStorageService _blob;
    private readonly ILogger<SupabaseWorksheetRepository> _logger;

    /// <summary>
    /// Bucket passed to every upload; deletes pass only the stored page value, without the bucket.
    /// </summary>
    private const string Bucket = "worksheets";
    /// <summary>
    /// Caps both the session list and each session's message list at 200 rows, so older sessions
    /// are missing from GetAllSessionsAsync and SearchAsync, and messages past 200 are ignored by
    /// message search.
    /// </summary>
    private const int FetchLimit = 200;

    /// <summary>
    /// Raised synchronously on the caller's thread, after the database write has completed.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<WorksheetSession>>? SessionChanged;

    public SupabaseWorksheetRepository(
        Client supabase,
        IAuthService auth,
        IBlobStorageService blob,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseWorksheetRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _blob = blob;
        _logger = logger;
    }

    /// <summary>
    /// Requires a non-empty page list and a signed-in user before anything is written.
    /// </summary>
    public async Task<WorksheetSession> CreateSessionAsync(IReadOnlyList<WorksheetPageImage> pages,
                                                          string? ocrText = null,
                                                          string? title = null,
                                                          CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Rejected here because pageUrls[0] later becomes the session's cover image.
        if (pages.Count == 0) throw new ArgumentException("At least one page required", nameof(pages));
        var authUid = GetUserIdRequired();
        var sessionId = Guid.NewGuid();
        // Local paths fill the page list until the uploads return URLs.
        var pagePaths = pages.Select(p => p.LocalPath).ToList();

        try
        {
            // A missing title defaults to the UTC date, e.g. "Worksheet Mar 5"; the cover path
            // starts as the page 0 blob path, e.g. "{uid}/{sessionId}/0.jpg".
            var row = new SupabaseWorksheetSessionRow
            {
                Id = sessionId,
                UserId = Guid.Parse(authUid),
                Title = title ?? $"Worksheet {DateTime.UtcNow:MMM d}",
                ImageBlobPath = BuildImagePath(authUid, sessionId, 0),
                PageBlobPaths = pagePaths,
                OcrText = ocrText,
                Status = ResolveStatus(ocrText),
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            // The row goes in before any upload, so if an upload throws, the row stays with local
            // paths and the error is logged and rethrown below.
            await _supabase.From<SupabaseWorksheetSessionRow>().Insert(row).ConfigureAwait(false);
            _logger.LogInformation("Worksheet session created: {Id} (pages={Pages})", sessionId, pages.Count);

            // Start index 0 stores page i at "{i}.jpg".
            var pageUrls = await UploadAllPagesAsync(authUid, sessionId, pages, 0, ct).ConfigureAwait(false);

            // Replaces the placeholder cover and page list with the URLs the blob service
            // returned.
            await _supabase.From<SupabaseWorksheetSessionRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, sessionId.ToString())
                .Set(x => x.ImageBlobPath, pageUrls[0])
                .Set(x => x.PageBlobPaths, pageUrls.ToList())
                .Update().ConfigureAwait(false);

            // Re-reading gives the caller the stored values rather than the locally built row; the
            // null-forgiving operator relies on the just-inserted row being found.
            var created = await LoadRowAsync(sessionId, ct).ConfigureAwait(false);
            var session = ToDomain(created!, pageUrls.Count);
            SessionChanged?.Invoke(this, new RepositoryChangedEventArgs<WorksheetSession>
            {
                ChangeKind = RepositoryChangeKind.Created,
                Item = session,
            });
            return session;
        }
        catch (Exception ex)
        {
            // A bare throw rethrows the original exception with its stack trace intact.
            _logger.LogError(ex, "Failed to create worksheet session {Id}", sessionId);
            throw;
        }
    }

    /// <summary>
    /// Uploads one page at a time in list order, storing page i at index startIndex + i, and
    /// returns the URLs in the same order.
    /// </summary>
    private async Task<List<string>> UploadAllPagesAsync(string authUid, Guid sessionId,
        IReadOnlyList<WorksheetPageImage> pages, int startIndex, CancellationToken ct)
    {
        var urls = new List<string>(pages.Count);
        for (var i = 0; i < pages.Count; i++)
        {
            // A stream supplied with the page takes precedence; otherwise the file at LocalPath is
            // opened.
            var body = pages[i] switch
            {
                { Stream: { } s } => s,
                _ => OpenFile(pages[i].LocalPath),
            };
            var path = BuildImagePath(authUid, sessionId, startIndex + i);
            var url = await _blob.UploadAsync(Bucket, path, body, "image/jpeg", ct).ConfigureAwait(false);
            urls.Add(url);
        }
        return urls;
    }

    /// <summary>
    /// Opens the file read-only with an 81920-byte buffer and async I/O, while still letting other
    /// readers open it.
    /// </summary>
    private static FileStream OpenFile(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);

    /// <summary>
    /// Wraps a single image path in a one-page list; the stream opened here is handed on as that
    /// page's body.
    /// </summary>
    public async Task<WorksheetSession> CreateSessionFromImageAsync(
        string localImagePath,
        string? ocrText = null,
        string? title = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(localImagePath))
            throw new ArgumentException("Image path required", nameof(localImagePath));

        var page = new WorksheetPageImage
        {
            Stream = File.OpenRead(localImagePath),
            LocalPath = localImagePath,
        };

        return await CreateSessionAsync(new[] { page }, ocrText, title, ct).ConfigureAwait(false);
    }

    /// <summary>Uploads the pages after the session's stored ones and adds them to its page list.</summary>
    public async Task AddPagesAsync(Guid sessionId, IReadOnlyList<WorksheetPageImage> pages, CancellationToken ct = default)
    {
        // A missing session counts as zero stored pages; with 3 stored pages, the new ones upload
        // as 3.jpg, 4.jpg and so on, so they don't overwrite existing blobs.
        var stored = (await LoadRowAsync(sessionId, ct).ConfigureAwait(false))?.PageBlobPaths ?? [];
        var pageUrls = await UploadAllPagesAsync(GetUserIdRequired(), sessionId, pages, stored.Count, ct).ConfigureAwait(false);
        // Writes the whole list back as stored URLs followed by the new ones, replacing the column
        // value read above.
        await _supabase.From<SupabaseWorksheetSessionRow>()
            .Filter("id", Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Set(x => x.PageBlobPaths, stored.Concat(pageUrls).ToList())
            .Update().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public async Task<WorksheetSession?> GetSessionByIdAsync(Guid sessionId, CancellationToken ct = default)
    {
        var row = await LoadRowAsync(sessionId, ct).ConfigureAwait(false);
        return row is null ? null : ToDomain(row, CountPages(row));
    }

    public async Task<IReadOnlyList<WorksheetSession>> GetAllSessionsAsync(CancellationToken ct = default)
    {
        // Newest first, at most FetchLimit rows.
        var response = await _supabase.From<SupabaseWorksheetSessionRow>()
            .Order(x => x.CreatedAt, Postgrest.Constants.Ordering.Descending)
            .Limit(FetchLimit)
            .Get().ConfigureAwait(false);
        return response.Models
            .Select(r => ToDomain(r, CountPages(r)))
            .ToList();
    }

    public async Task<WorksheetSession> UpdateSessionAsync(
        Guid sessionId,
        string? title = null,
        string? ocrText = null,
        string? status = null,
        CancellationToken ct = default)
    {
        // Only the arguments that are not null are written; the others keep their stored values.
        var query = _supabase.From<SupabaseWorksheetSessionRow>()
            .Filter("id", Postgrest.Constants.Operator.Equals, sessionId.ToString());

        if (title is not null) query = query.Set(x => x.Title, title);
        // OCR text takes precedence over an explicit status, e.g. ocrText "x" with status "failed"
        // stores "processed", and whitespace-only text stores "pending".
        if (ocrText is not null)
        {
            query = query.Set(x => x.OcrText, ocrText);
            query = query.Set(x => x.Status, ResolveStatus(ocrText));
        }
        else if (status is not null)
        {
            // Unrecognised status strings are stored as "pending".
            var (_, supabaseStatus) = MapStatus(status);
            query = query.Set(x => x.Status, supabaseStatus);
        }

        await query.Update().ConfigureAwait(false);
        // Re-reads the row after the write and throws if it no longer exists.
        var updated = (await GetSessionByIdAsync(sessionId, ct).ConfigureAwait(false))
            ?? throw new InvalidOperationException($"Worksheet {sessionId} not found after update");
        SessionChanged?.Invoke(this, new RepositoryChangedEventArgs<WorksheetSession>
        {
            ChangeKind = RepositoryChangeKind.Updated,
            Item = updated,
        });
        return updated;
    }

    /// <summary>
    /// Deletes the page blobs one by one, logging and skipping any that fail, then deletes the row
    /// even when it was never found.
    /// </summary>
    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        var row = await LoadRowAsync(sessionId, ct).ConfigureAwait(false);
        if (row is not null)
        {
            // A null page list is treated as empty.
            foreach (var path in row.PageBlobPaths ?? new List<string>())
            {
                try
                {
                    await _blob.DeleteAsync(path, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete page image {Path} for worksheet {Id}", path, sessionId);
                }
            }
        }

        await _supabase.From<SupabaseWorksheetSessionRow>()
            .Filter("id", Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Delete().ConfigureAwait(false);
        // When no row was found, the event carries a session with only its Id set.
        SessionChanged?.Invoke(this, new RepositoryChangedEventArgs<WorksheetSession>
        {
            ChangeKind = RepositoryChangeKind.Deleted,
            Item = row is not null ? ToDomain(row, CountPages(row)) : new WorksheetSession { Id = sessionId },
        });
    }

    /// <summary>
    /// With both queries blank, every fetched session is returned; otherwise a session must match
    /// the text query on its title or OCR text and, when given, have a message containing the
    /// content query, all case-insensitive.
    /// </summary>
    public async Task<IReadOnlyList<WorksheetSession>> SearchAsync(
        string? sessionTextQuery,
        string? messageContentQuery,
        CancellationToken ct = default)
    {
        var all = await GetAllSessionsAsync(ct).ConfigureAwait(false);
        var hasSessionText = !string.IsNullOrWhiteSpace(sessionTextQuery);
        var hasMessageContent = !string.IsNullOrWhiteSpace(messageContentQuery);

        if (!hasSessionText && !hasMessageContent) return all;

        List<WorksheetSession> scoped;
        if (hasSessionText)
        {
            var needle = sessionTextQuery!.Trim();
            scoped = all.Where(s => Contains(s.Title, needle) || Contains(s.OcrText, needle))
                        .ToList();
        }
        else
        {
            scoped = all.ToList();
        }

        if (!hasMessageContent) return scoped;

        var content = messageContentQuery!.Trim();
        var keep = new List<WorksheetSession>(scoped.Count);
        foreach (var s in scoped)
        {
            // One message query runs per candidate session, so cost grows with the number of
            // candidates; cancellation is checked before each query.
            ct.ThrowIfCancellationRequested();
            var messages = await GetMessagesAsync(s.Id, ct).ConfigureAwait(false);
            if (messages.Any(m => Contains(m.Content, content))) keep.Add(s);
        }
        return keep;
    }

    public async Task<IReadOnlyList<WorksheetMessage>> GetMessagesAsync(Guid sessionId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseWorksheetMessageRow>()
            .Filter("session_id", Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Order(x => x.CreatedAt, Postgrest.Constants.Ordering.Ascending)
            .Limit(FetchLimit)
            .Get().ConfigureAwait(false);
        return response.Models.Select(r => ToDomain(r)).ToList();
    }

    public async Task<WorksheetMessage> AddMessageAsync(Guid sessionId,
                                                       WorksheetRole role,
                                                       string content,
                                                       CancellationToken ct = default)
    {
        // The role is stored in lowercase, e.g. Tutor becomes "tutor", which is the form ParseRole
        // reads back; Id is left unset here.
        var row = new SupabaseWorksheetMessageRow
        {
            SessionId = sessionId,
            Role = role.ToString().ToLowerInvariant(),
            Content = content,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        // The Id comes from the row the server returns after the insert.
        var inserted = (await _supabase.From<SupabaseWorksheetMessageRow>()
            .Insert(row).ConfigureAwait(false)).Models.First();

        // Refreshing the session's UpdatedAt is best-effort: a failure is logged at debug level
        // and the message is still returned.
        try
        {
            await _supabase.From<SupabaseWorksheetSessionRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, sessionId.ToString())
                .Set(x => x.UpdatedAt, DateTimeOffset.UtcNow)
                .Update();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Touch-updatedAt failed for {Id}", sessionId);
        }

        return ToDomain(inserted);
    }

    // ------ helpers ------

    private string GetUserIdRequired()
    {
        // A null or empty user id means no one is signed in.
        var id = _auth.UserId;
        if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Sign in required");
        return id;
    }

    /// <summary>
    /// E.g. uid "u1", page 2 gives "u1/{sessionId}/2.jpg".
    /// </summary>
    private static string BuildImagePath(string authUid, Guid sessionId, int pageIndex) =>
        $"{authUid}/{sessionId}/{pageIndex}.jpg";

    /// <summary>
    /// Returns the first matching row, or null when there is none.
    /// </summary>
    private async Task<SupabaseWorksheetSessionRow?> LoadRowAsync(Guid id, CancellationToken ct)
    {
        var response = await _supabase.From<SupabaseWorksheetSessionRow>()
            .Filter("id", Postgrest.Constants.Operator.Equals, id.ToString())
            .Limit(1)
            .Get().ConfigureAwait(false);
        return response.Models.FirstOrDefault();
    }

    /// <summary>
    /// Null, empty or whitespace-only text gives "pending"; any other text gives "processed".
    /// </summary>
    private static string ResolveStatus(string? ocrText) =>
        string.IsNullOrWhiteSpace(ocrText) ? "pending" : "processed";

    /// <summary>
    /// Returns the enum value together with the stored string; UpdateSessionAsync uses only the
    /// string.
    /// </summary>
    private static (WorksheetOcrStatus domain, string supabase) MapStatus(string? status)
    {
        switch (status?.ToLowerInvariant())
        {
            case "processed":
                return (WorksheetOcrStatus.Processed, "processed");
            case "failed":
                return (WorksheetOcrStatus.Failed, "failed");
            default:
                return (WorksheetOcrStatus.Pending, "pending");
        }
    }

    /// <summary>
    /// A null haystack never matches.
    /// </summary>
    private static bool Contains(string? haystack, string needle) =>
        haystack is not null && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null title maps to "Worksheet"; PageImagePaths holds whatever the row stores, so it may be
    /// null.
    /// </summary>
    private static WorksheetSession ToDomain(SupabaseWorksheetSessionRow row, int pageCount)
    {
        var imagePath = row.ImageBlobPath;
        return new WorksheetSession
        {
            Id = row.Id,
            Title = row.Title ?? "Worksheet",
            ImagePath = imagePath,
            PageImagePaths = row.PageBlobPaths,
            OcrText = row.OcrText,
            Status = ParseStatus(row.Status),
            CreatedAt = row.CreatedAt,
            UpdatedAt = row.UpdatedAt,
        };
    }

    private static WorksheetMessage ToDomain(SupabaseWorksheetMessageRow row) => new()
    {
        Id = row.Id,
        SessionId = row.SessionId,
        Role = ParseRole(row.Role),
        Content = row.Content,
        CreatedAt = row.CreatedAt,
    };

    /// <summary>
    /// A null page list counts as zero pages.
    /// </summary>
    private static int CountPages(SupabaseWorksheetSessionRow row) =>
        row.PageBlobPaths?.Count ?? 0;

    /// <summary>
    /// Both "processed" and "done" map to Processed; null and unknown values map to Pending.
    /// </summary>
    private static WorksheetOcrStatus ParseStatus(string? raw) => raw?.ToLowerInvariant() switch
    {
        "pending" => WorksheetOcrStatus.Pending,
        "processed" => WorksheetOcrStatus.Processed,
        "failed" => WorksheetOcrStatus.Failed,
        "done" => WorksheetOcrStatus.Processed,
        _ => WorksheetOcrStatus.Pending,
    };

    /// <summary>
    /// Any value other than "tutor", including null, maps to Student.
    /// </summary>
    private static WorksheetRole ParseRole(string? raw) => raw?.ToLowerInvariant() switch
    {
        "tutor" => WorksheetRole.Tutor,
        _ => WorksheetRole.Student,
    };
}

/// <summary>
/// The primary key is sent on insert, so the Guid created by the client becomes the row id.
/// </summary>
[Table("worksheet_sessions")]
internal class SupabaseWorksheetSessionRow : BaseModel
{
    [PrimaryKey("id", true)] public Guid Id { get; set; }
    [Column("user_id", JsonIgnoreCondition.Never, false, false)] public Guid UserId { get; set; }
    [Column("title", JsonIgnoreCondition.Never, false, false)] public string? Title { get; set; }
    [Column("image_blob_path", JsonIgnoreCondition.Never, false, false)] public string? ImageBlobPath { get; set; }
    /// <summary>
    /// Holds upload URLs once the pages are uploaded, or local paths before that.
    /// </summary>
    [Column("page_blob_paths", JsonIgnoreCondition.Never, false, false)] public List<string>? PageBlobPaths { get; set; }
    [Column("ocr_text", JsonIgnoreCondition.Never, false, false)] public string? OcrText { get; set; }
    [Column("status", JsonIgnoreCondition.Never, false, false)] public string? Status { get; set; }
    [Column("created_at", JsonIgnoreCondition.Never, false, false)] public DateTimeOffset CreatedAt { get; set; }
    [Column("updated_at", JsonIgnoreCondition.Never, false, false)] public DateTimeOffset UpdatedAt { get; set; }
}

[Table("worksheet_messages")]
internal class SupabaseWorksheetMessageRow : BaseModel
{
    /// <summary>
    /// The primary key is not sent on insert, so the database assigns the message id.
    /// </summary>
    [PrimaryKey("id", false)] public Guid Id { get; set; }
    [Column("session_id", JsonIgnoreCondition.Never, false, false)] public Guid SessionId { get; set; }
    [Column("role", JsonIgnoreCondition.Never, false, false)] public string? Role { get; set; }
    [Column("content", JsonIgnoreCondition.Never, false, false)] public string? Content { get; set; }
    [Column("created_at", JsonIgnoreCondition.Never, false, false)] public DateTimeOffset CreatedAt { get; set; }
}
