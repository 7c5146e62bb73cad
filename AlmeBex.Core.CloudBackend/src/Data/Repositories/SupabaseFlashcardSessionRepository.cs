/*
 * Inserts, lists and deletes flashcard session rows in Supabase and uploads per-section session
 * audio to blob storage. Each insert is stamped with the user id from the auth service's current
 * token, and the same token supplies the family and user ids used in the blob path. Postgrest
 * errors from inserts, queries and deletes are rethrown as InvalidOperationException carrying the
 * server message. Upload errors are logged and turned into null so the caller can still record the
 * session. QueryAsync maps rows to FlashcardSession, trimming book titles and turning the stored
 * percentage into a ratio.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Supabase public.flashcard_sessions.</summary>
public sealed class SupabaseFlashcardSessionRepository : IFlashcardSessionRepository
{
    private readonly Client _supabase;
    private readonly ILogger<SupabaseFlashcardSessionRepository> _logger;
    /// <summary>
    /// When null, RecordAsync throws, and UploadRecordingAsync also throws once a blob service is
    /// present.
    /// </summary>
    private readonly IAuthService? _auth;
    /// <summary>
    /// When null, UploadRecordingAsync logs an error and returns null before the auth service is
    /// consulted.
    /// </summary>
    private readonly IBlobStorageService? _blob;

    /// <summary>
    /// auth and blob are optional. Without auth, RecordAsync throws. Without blob,
    /// UploadRecordingAsync returns null.
    /// </summary>
    public SupabaseFlashcardSessionRepository(
        Client supabase,
        ILogger<SupabaseFlashcardSessionRepository> logger,
        IAuthService? auth = null,
        IBlobStorageService? blob = null)
    {
        _supabase = supabase;
        _logger = logger;
        _auth = auth;
        _blob = blob;
    }

    public async Task<Guid?> RecordAsync(
        Guid bookId,
        int cardsTotal,
        int cardsSeen,
        bool completed,
        int? durationMs = null,
        int? sectionIndex = null,
        int? activeMs = null,
        string? appVersion = null,
        string? detailsJson = null,
        string? recordingBlobPath = null,
        int? spokenTotal = null,
        int? spokenCorrect = null,
        double? accuracyPct = null,
        CancellationToken ct = default)
    {
        // Details are logged in full before the token check, so they appear in the log even when
        // the record then fails for lack of a session.
        if (!string.IsNullOrWhiteSpace(detailsJson))
        {
            var whenCompletedText = completed ? "completed" : "ended (not completed)";
            _logger.LogInformation(
                "Flashcard session {WhenCompletedText} (details present). Raw details JSON: {DetailsRawJson}",
                whenCompletedText,
                detailsJson);
        }

        // Either a missing auth service or a missing token ends here, before any row is built or
        // sent.
        var uid = _auth?.TryGetAccessTokenSync()?.UserId
            ?? throw new InvalidOperationException(
                "Cannot record a flashcard session — no control-plane session token. "
                + "Sign in to a cloud profile first.");

        // The Id is generated locally so it can be returned without reading the insert back. A
        // null detailsJson is stored as "[]", while an empty or whitespace string is stored
        // unchanged. StartedAt is the time of this call, not the start of play.
        var row = new SupabaseFlashcardSessionRow
        {
            Id = Guid.NewGuid(),
            UserId = uid,
            BookId = bookId,
            CardsTotal = cardsTotal,
            CardsSeen = cardsSeen,
            Completed = completed,
            DurationMs = durationMs,
            SectionIndex = sectionIndex,
            ActiveMs = activeMs,
            AppVersion = appVersion,
            DetailsJson = detailsJson ?? "[]",
            RecordingBlobPath = recordingBlobPath,
            SpokenTotal = spokenTotal,
            SpokenCorrect = spokenCorrect,
            AccuracyPct = accuracyPct,
            StartedAt = DateTimeOffset.UtcNow
        };

        try
        {
            // Only PostgrestException is rewrapped below; cancellation and other exceptions reach
            // the caller unchanged.
            await _supabase.From<SupabaseFlashcardSessionRow>().Insert(row, cancellationToken: ct);
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase rejected the flashcard_sessions insert: {ex.Message}", ex);
        }

        // Logged only after the insert returns without error.
        _logger.LogInformation(
            "Recorded flashcard session {Id} (user={User}, book={Book}, seen={Seen}/{Total}, completed={Completed})",
            row.Id, uid, bookId, cardsSeen, cardsTotal, completed);

        return row.Id;
    }

    /// <summary>
    /// Each filter is added only when its argument has a value, so with both null no filter is
    /// applied.
    /// </summary>
    public async Task<IReadOnlyList<FlashcardSession>> QueryAsync(
        Guid? userId = null,
        Guid? bookId = null,
        CancellationToken ct = default)
    {
        Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseFlashcardSessionRow> table =
            _supabase.From<SupabaseFlashcardSessionRow>();

        string orderColumn;
        Supabase.Postgrest.Constants.Ordering direction;

        // Both branches order by started_at, but a per-user query comes back oldest first and an
        // unfiltered query newest first.
        if (userId.HasValue)
        {
            table = table.Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId.Value.ToString());
            orderColumn = "started_at";
            direction = Supabase.Postgrest.Constants.Ordering.Ascending;
        }
        else
        {
            orderColumn = "started_at";
            direction = Supabase.Postgrest.Constants.Ordering.Descending;
        }

        if (bookId.HasValue)
            table = table.Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.Value.ToString());

        // Ordering is added after the filters so it applies to the filtered set.
        table = table.Order(orderColumn, direction);

        try
        {
            var response = await table.Get(cancellationToken: ct);
            // A null, empty or whitespace BookTitleSnapshot becomes null, and any other title is
            // trimmed. AccuracyPct 85 becomes AccuracyRatio 0.85, and a null stays null.
            var mapped = response.Models.Select(m => new FlashcardSession
            {
                Id = m.Id,
                FamilyId = m.FamilyId,
                UserId = m.UserId,
                BookId = m.BookId,
                BookTitleSnapshot = string.IsNullOrWhiteSpace(m.BookTitleSnapshot)
                    ? null
                    : m.BookTitleSnapshot.Trim(),
                CardsTotal = m.CardsTotal,
                CardsSeen = m.CardsSeen,
                Completed = m.Completed,
                DurationMs = m.DurationMs,
                SectionIndex = m.SectionIndex,
                ActiveMs = m.ActiveMs,
                AppVersion = m.AppVersion,
                DetailsJson = m.DetailsJson,
                RecordingBlobPath = m.RecordingBlobPath,
                SpokenTotal = m.SpokenTotal,
                SpokenCorrect = m.SpokenCorrect,
                AccuracyRatio = m.AccuracyPct.HasValue ? m.AccuracyPct.Value / 100.0 : null,
                StartedAt = m.StartedAt
            }).ToArray();
            return mapped;
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase query for flashcard sessions failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Deletes by the id column alone, and any PostgrestException is rewrapped with the server
    /// message.
    /// </summary>
    public async Task DeleteAsync(Guid sessionId, CancellationToken ct = default)
    {
        try
        {
            await _supabase.From<SupabaseFlashcardSessionRow>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
                .Delete(cancellationToken: ct);
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase rejected the flashcard_sessions delete: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Uploads per-section audio to Blob <c>vocab-recordings/{familyId}/{userId}/{fileName}</c>;
    /// the returned path is stored on <c>flashcard_sessions.recording_blob_path</c>.
    /// Returns null on upload failures — session sync stays best-effort.
    /// </summary>
    public async Task<string?> UploadRecordingAsync(
        Stream audio,
        string fileName,
        string contentType,
        CancellationToken ct = default)
    {
        if (_blob is null)
        {
            _logger.LogError("Cannot upload flashcard recording {File} - blob storage service not found", fileName);
            return null;
        }

        // This throw is outside the try below, so a missing session reaches the caller instead of
        // becoming null.
        var session = _auth?.TryGetAccessTokenSync()
            ?? throw new InvalidOperationException(
                "Your session has expired. Sign in again to let us save your progress to the cloud.");

        try
        {
            // The object name is "{familyId}/{userId}/{fileName}" inside the VocabRecordings
            // container. The method returns whatever UploadAsync returns, and the caller stores
            // that on recording_blob_path. The catch takes every exception, cancellation included,
            // and returns null.
            return await _blob.UploadAsync(
                 BlobContainers.VocabRecordings,
                 $"{session.FamilyId}/{session.UserId}/{fileName}",
                 audio,
                 contentType,
                 cancellationToken: ct);
        }
        catch (Exception ex)
        {
            // Never block session sync on recording failures.
            _logger.LogWarning(ex, "Failed to upload flashcard recording {File}", fileName);
            return null;
        }
    }
}
