using System.Text.Json;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Spelling;
using static Supabase.Postgrest.Constants;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase Postgrest + blob implementation of <see cref="ISpellingSessionRepository"/> over
/// <c>spelling_sessions</c>, <c>spelling_submissions</c>, the <c>spelling_section_cadence</c> view and
/// <c>spelling_marking_history</c> (a submission's marking before a re-check replaced it).
/// Sheet photos and audio go to the <c>spelling</c> bucket; the paths returned are blob paths
/// (<c>spelling/{authUserId}/…</c>).
/// </summary>
public sealed class SupabaseSpellingSessionRepository : ISpellingSessionRepository
{
    private const string Bucket = "spelling";
    private static readonly TimeSpan SignedUrlValidity = TimeSpan.FromHours(1);

    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly IBlobStorageService _blob;
    private readonly ILogger<SupabaseSpellingSessionRepository> _logger;

    public SupabaseSpellingSessionRepository(
        Supabase.Client supabase,
        IAuthService auth,
        IBlobStorageService blob,
        ILogger<SupabaseSpellingSessionRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _blob = blob;
        _logger = logger;
    }

    public async Task<SpellingSession> StartSessionAsync(Guid bookId, int? sectionIndex, SpellingMode mode,
        CancellationToken ct = default)
    {
        var token = _auth.TryGetAccessTokenSync()
            ?? throw new InvalidOperationException("Cannot start a spelling session — sign in to a cloud profile first.");
        var response = await _supabase.From<SupabaseSpellingSessionRow>().Insert(new SupabaseSpellingSessionRow
        {
            FamilyId = token.FamilyId,
            UserId = token.UserId,
            BookId = bookId,
            SectionIndex = sectionIndex,
            Mode = ModeText(mode),
            StartedAt = DateTimeOffset.UtcNow,
            SheetPaths = null!,
        }, cancellationToken: ct);
        return Map(response.Models.FirstOrDefault()
            ?? throw new InvalidOperationException("No row returned from insert spelling_sessions."));
    }

    public async Task CompleteSessionAsync(Guid sessionId, double? overallMark, int wordsTotal, int wordsCorrect,
        bool needsPhoto = false, string? analysisAppVersion = null, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var update = Session(sessionId)
            .Set(r => r.CompletedAt!, now)
            .Set(r => r.OverallMark!, overallMark)
            .Set(r => r.WordsTotal, wordsTotal)
            .Set(r => r.WordsCorrect, wordsCorrect)
            .Set(r => r.NeedsPhoto, needsPhoto);
        if (analysisAppVersion is not null)
            update = update.Set(r => r.AnalysisAppVersion!, analysisAppVersion).Set(r => r.AnalysedAt!, now);
        await update.Update(cancellationToken: ct);
    }

    public async Task<IReadOnlyList<SpellingSession>> GetSessionsNeedingPhotoAsync(Guid userId, CancellationToken ct = default) =>
        await ReadSessionsAsync(_supabase.From<SupabaseSpellingSessionRow>()
            .Where(r => r.UserId == userId && r.NeedsPhoto)
            .Filter("sheet_paths", Operator.Is, "null"), "needing a photo", ct);

    public async Task<IReadOnlyList<SpellingSession>> GetFamilySessionsNeedingPhotoAsync(CancellationToken ct = default)
    {
        try
        {
            if (await _auth.GetFamilyIdAsync(ct) is not { } familyId) return [];
            return await ReadSessionsAsync(_supabase.From<SupabaseSpellingSessionRow>()
                .Where(r => r.FamilyId == familyId && r.NeedsPhoto)
                .Filter("sheet_paths", Operator.Is, "null"), "of the family needing a photo", ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the family's spelling sessions needing a photo failed");
            return [];
        }
    }

    public async Task<string> UploadSubmissionPhotoForReaderAsync(Guid sessionId, Guid readerAuthUserId, byte[] jpeg,
        CancellationToken ct = default)
    {
        using var stream = new MemoryStream(jpeg, writable: false);
        return await _blob.UploadAsync(Bucket, $"{readerAuthUserId}/{sessionId}/{Guid.NewGuid():N}.jpg", stream, "image/jpeg", ct);
    }

    public async Task SetSheetPathsAsync(Guid sessionId, IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        try
        {
            await Session(sessionId).Set(r => r.SheetPaths, paths.ToList()).Update(cancellationToken: ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recording the sheets of spelling session {SessionId} failed", sessionId);
        }
    }

    public async Task<IReadOnlyList<string>> GetSheetPathsAsync(Guid sessionId, CancellationToken ct = default)
    {
        try
        {
            return (await Session(sessionId).Single(ct))?.SheetPaths!;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the sheets of spelling session {SessionId} failed", sessionId);
            return null!;
        }
    }

    public async Task<int> AddSheetAsync(Guid sessionId, string blobPath, CancellationToken ct = default)
    {
        var paths = (await Session(sessionId).Single(ct))?.SheetPaths?.ToList();
        if (paths is null)
        {
            // The first submission's photo is the session's first sheet.
            var first = (await GetSubmissionsAsync(sessionId, ct)).FirstOrDefault(s => s.BlobPath is not null)?.BlobPath;
            paths = first is null ? [] : [first];
        }
        paths.Add(blobPath);
        await Session(sessionId).Set(r => r.SheetPaths, paths).Update(cancellationToken: ct);
        return paths.Count - 1;
    }

    public async Task<SpellingSubmission> AddSubmissionAsync(SpellingSubmission draft, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseSpellingSubmissionRow>().Insert(new SupabaseSpellingSubmissionRow
        {
            SessionId = draft.SessionId,
            WordText = draft.WordText,
            Kind = draft.Kind.ToString(),
            BlobPath = draft.BlobPath,
            CropBlobPath = draft.CropBlobPath,
            OriginalBlobPath = draft.OriginalBlobPath,
            CropX = draft.CropX,
            CropY = draft.CropY,
            CropW = draft.CropW,
            CropH = draft.CropH,
            IsCorrect = draft.IsCorrect,
            CorrectnessMark = draft.CorrectnessMark,
            Transcription = draft.Transcription,
            PenmanshipNotes = draft.PenmanshipNotes,
            ComponentFeedback = draft.ComponentFeedback,
            Suggestions = draft.Suggestions,
            Feedback = draft.Feedback,
            Confidence = draft.Confidence?.ToString(),
            NeedsParentReview = draft.NeedsParentReview,
            ParentOverrideMark = draft.ParentOverrideMark,
            DurationMs = draft.DurationMs,
            SpeechStartMs = draft.SpeechStartMs,
            SpeechEndMs = draft.SpeechEndMs,
        }, cancellationToken: ct);
        return Map(response.Models.FirstOrDefault()
            ?? throw new InvalidOperationException("No row returned from insert spelling_submissions."));
    }

    public async Task<int> ReanalyseSessionAsync(Guid sessionId, IReadOnlyList<SpellingReanalysedWord> results,
        double? overallMark, int? wordsCorrect, string appVersion, CancellationToken ct = default)
    {
        var session = await Session(sessionId).Single(ct)
            ?? throw new InvalidOperationException($"Spelling session {sessionId} was not found.");
        foreach (var word in results)
        {
            await KeepMarkingAsync(word.SubmissionId, appVersion, ct);
            var update = Submission(word.SubmissionId)
                .Set(r => r.IsCorrect!, word.IsCorrect)
                .Set(r => r.CorrectnessMark!, word.CorrectnessMark)
                .Set(r => r.PenmanshipNotes!, word.PenmanshipNotes)
                .Set(r => r.ComponentFeedback!, word.ComponentFeedback)
                .Set(r => r.Suggestions!, word.Suggestion)
                .Set(r => r.Confidence!, word.Confidence)
                .Set(r => r.NeedsParentReview, word.NeedsParentReview);
            if (word.Transcription is not null) update = update.Set(r => r.Transcription!, word.Transcription);
            if (word is { CropX: not null, CropY: not null, CropW: not null, CropH: not null })
                update = update.Set(r => r.CropX!, word.CropX).Set(r => r.CropY!, word.CropY)
                    .Set(r => r.CropW!, word.CropW).Set(r => r.CropH!, word.CropH);
            await update.Update(cancellationToken: ct);
        }

        var sessionUpdate = Session(sessionId).Set(r => r.OverallMark!, overallMark);
        if (wordsCorrect is { } correct) sessionUpdate = sessionUpdate.Set(r => r.WordsCorrect, correct);
        // Re-checking under the logic that marked it keeps the original analysis moment.
        if (session.AnalysisAppVersion != appVersion)
            sessionUpdate = sessionUpdate.Set(r => r.AnalysisAppVersion!, appVersion).Set(r => r.AnalysedAt!, DateTimeOffset.UtcNow);
        await sessionUpdate.Update(cancellationToken: ct);
        return results.Count;
    }

    public async Task UpdateSubmissionReviewAsync(Guid submissionId, double? parentOverrideMark, bool needsParentReview,
        CancellationToken ct = default) =>
        await Submission(submissionId)
            .Set(r => r.ParentOverrideMark!, parentOverrideMark)
            .Set(r => r.NeedsParentReview, needsParentReview)
            .Update(cancellationToken: ct);

    public async Task UpdateSessionTotalsAsync(Guid sessionId, double? overallMark, int wordsCorrect,
        CancellationToken ct = default) =>
        await Session(sessionId)
            .Set(r => r.OverallMark!, overallMark)
            .Set(r => r.WordsCorrect, wordsCorrect)
            .Update(cancellationToken: ct);

    public async Task<SpellingSessionTotals?> RestorePreviousMarkingAsync(Guid sessionId, string? appVersion = null,
        CancellationToken ct = default)
    {
        var history = (await _supabase.From<SupabaseSpellingMarkingHistoryRow>()
            .Where(r => r.SessionId == sessionId)
            .Order(r => r.CreatedAt, Ordering.Descending)
            .Get(ct)).Models;
        if (history.Count == 0) return null;

        // Each submission gets back the marking its newest history row kept.
        foreach (var kept in history.GroupBy(h => h.SubmissionId).Select(g => g.First()))
        {
            var before = JsonSerializer.Deserialize<SupabaseSpellingSubmissionRow>(kept.Marking)!;
            await Submission(kept.SubmissionId)
                .Set(r => r.IsCorrect!, before.IsCorrect)
                .Set(r => r.CorrectnessMark!, before.CorrectnessMark)
                .Set(r => r.Transcription!, before.Transcription)
                .Set(r => r.Feedback!, before.Feedback)
                .Set(r => r.PenmanshipNotes!, before.PenmanshipNotes)
                .Set(r => r.ComponentFeedback!, before.ComponentFeedback)
                .Set(r => r.Suggestions!, before.Suggestions)
                .Set(r => r.Confidence!, before.Confidence)
                .Set(r => r.NeedsParentReview, before.NeedsParentReview)
                .Set(r => r.CropX!, before.CropX)
                .Set(r => r.CropY!, before.CropY)
                .Set(r => r.CropW!, before.CropW)
                .Set(r => r.CropH!, before.CropH)
                .Set(r => r.DurationMs!, before.DurationMs)
                .Set(r => r.SpeechStartMs!, before.SpeechStartMs)
                .Set(r => r.SpeechEndMs!, before.SpeechEndMs)
                .Update(cancellationToken: ct);
            await _supabase.From<SupabaseSpellingMarkingHistoryRow>().Where(r => r.Id == kept.Id).Delete(cancellationToken: ct);
        }

        var outcomes = (await GetSubmissionsAsync(sessionId, ct))
            .Select(s => new SpellingMarks.SpellingWordOutcome(s.IsCorrect, s.CorrectnessMark, s.ParentOverrideMark)).ToList();
        var totals = new SpellingSessionTotals(outcomes.Count(o => o.IsCorrect == true), SpellingMarkFormat.OverallMark(outcomes));
        var update = Session(sessionId).Set(r => r.OverallMark!, totals.Mark).Set(r => r.WordsCorrect, totals.WordsCorrect);
        if (appVersion is not null) update = update.Set(r => r.AnalysisAppVersion!, appVersion);
        await update.Update(cancellationToken: ct);
        return totals;
    }

    public async Task<bool?> HasMarkingHistoryAsync(Guid sessionId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase.From<SupabaseSpellingMarkingHistoryRow>()
                .Where(r => r.SessionId == sessionId).Limit(1).Get(ct);
            return response.Models.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Checking the marking history of spelling session {SessionId} failed", sessionId);
            return null;
        }
    }

    public async Task<IReadOnlyList<SpellingSession>> GetSessionsForBookSectionAsync(Guid bookId, int? sectionIndex,
        Guid? userId = null, CancellationToken ct = default)
    {
        var query = _supabase.From<SupabaseSpellingSessionRow>()
            .Filter("book_id", Operator.Equals, bookId.ToString())
            .Filter("section_index", Operator.Equals, sectionIndex?.ToString());
        query = userId is { } user ? query.Filter("user_id", Operator.Equals, user.ToString()) : OfFamily(query);
        return await ReadSessionsAsync(query, "for a book section", ct);
    }

    public async Task<IReadOnlyList<SpellingSubmission>> GetSubmissionsAsync(Guid sessionId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseSpellingSubmissionRow>()
            .Where(r => r.SessionId == sessionId)
            .Order(r => r.CreatedAt, Ordering.Ascending)
            .Get(ct);
        return response.Models.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<SpellingSubmission>> GetSubmissionsForSessionsAsync(IReadOnlyCollection<Guid> sessionIds,
        CancellationToken ct = default)
    {
        if (sessionIds.Count == 0) return [];
        try
        {
            var response = await _supabase.From<SupabaseSpellingSubmissionRow>()
                .Filter("session_id", Operator.In, sessionIds.Select(id => (object)id).ToList())
                .Order(r => r.CreatedAt, Ordering.Ascending)
                .Get(ct);
            return response.Models.Select(Map).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the submissions of {Count} spelling sessions failed", sessionIds.Count);
            return [];
        }
    }

    public async Task<IReadOnlyList<SpellingSectionCadenceEntry>> GetCadenceAsync(Guid bookId, int? sectionIndex, Guid userId,
        CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase.From<SupabaseSpellingSectionCadenceRow>()
                .Filter("book_id", Operator.Equals, bookId.ToString())
                .Filter("section_index", Operator.Equals, sectionIndex?.ToString())
                .Filter("user_id", Operator.Equals, userId.ToString())
                .Get(ct);
            return response.Models
                .Select(r => new SpellingSectionCadenceEntry(r.BookId, r.SectionIndex, r.Mode, r.TimesDone, r.LastDoneAt))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the spelling cadence of book {BookId} failed", bookId);
            return [];
        }
    }

    public async Task<IReadOnlyList<SpellingSession>> GetSessionsForReaderAsync(Guid readerId, DateTimeOffset? since = null,
        CancellationToken ct = default)
    {
        var query = _supabase.From<SupabaseSpellingSessionRow>().Where(r => r.UserId == readerId);
        if (since is { } from) query = query.Filter("started_at", Operator.GreaterThanOrEqual, from.ToString("O"));
        return await ReadSessionsAsync(query, "of a reader", ct);
    }

    public async Task<IReadOnlyList<SpellingSession>> QueryAsync(Guid? userId, Guid? bookId, CancellationToken ct = default)
    {
        Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSpellingSessionRow> query = _supabase.From<SupabaseSpellingSessionRow>();
        query = userId is { } user ? query.Filter("user_id", Operator.Equals, user.ToString()) : OfFamily(query);
        if (bookId is { } book) query = query.Filter("book_id", Operator.Equals, book.ToString());
        return await ReadSessionsAsync(query, "queried", ct);
    }

    public async Task<string> UploadSubmissionPhotoAsync(Guid sessionId, byte[] jpeg, CancellationToken ct = default) =>
        await UploadSubmissionPhotoForReaderAsync(sessionId, CurrentAuthUserId(), jpeg, ct);

    public Task<string> GetSignedUrlAsync(string blobPath, CancellationToken ct = default) =>
        _blob.GetSignedUrlAsync(blobPath, SignedUrlValidity, ct);

    public async Task<string> UploadSubmissionAudioAsync(Guid sessionId, Stream content, string contentType,
        CancellationToken ct = default)
    {
        var extension = contentType.StartsWith("audio/mpeg", StringComparison.OrdinalIgnoreCase) ? ".mp3" : ".m4a";
        var n = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return await _blob.UploadAsync(Bucket, $"spellingaudio/{CurrentAuthUserId()}/{sessionId}_{n}{extension}",
            content, contentType, ct);
    }

    public async Task UpdateSubmissionReanalysisAsync(Guid submissionId, bool? isCorrect, double? correctnessMark,
        int? durationMs, int? speechStartMs, int? speechEndMs, CancellationToken ct = default,
        bool? needsParentReview = null, string? feedback = null, string? transcription = null)
    {
        await KeepMarkingAsync(submissionId, null, ct);
        var update = Submission(submissionId)
            .Set(r => r.IsCorrect!, isCorrect)
            .Set(r => r.CorrectnessMark!, correctnessMark)
            .Set(r => r.DurationMs!, durationMs)
            .Set(r => r.SpeechStartMs!, speechStartMs)
            .Set(r => r.SpeechEndMs!, speechEndMs);
        if (needsParentReview is { } review) update = update.Set(r => r.NeedsParentReview, review);
        if (feedback is not null) update = update.Set(r => r.Feedback!, feedback);
        if (transcription is not null) update = update.Set(r => r.Transcription!, transcription);
        await update.Update(cancellationToken: ct);
    }

    public async Task SetSubmissionCropWindowAsync(Guid submissionId, double? x, double? y, double? w, double? h,
        SubmissionSheetAnchor? anchor = null, bool? isManual = null, CancellationToken ct = default)
    {
        var update = Submission(submissionId)
            .Set(r => r.CropX!, x)
            .Set(r => r.CropY!, y)
            .Set(r => r.CropW!, w)
            .Set(r => r.CropH!, h);
        if (anchor is not null)
            update = update.Set(r => r.BlobPath!, anchor.BlobPath).Set(r => r.OriginalBlobPath!, anchor.OriginalBlobPath);
        if (isManual is { } manual) update = update.Set(r => r.CropIsManual, manual);
        await update.Update(cancellationToken: ct);
    }

    public async Task<int> EditSheetAsync(Guid sessionId, string oldBlobPath, string newBlobPath, CancellationToken ct = default)
    {
        var paths = (await Session(sessionId).Single(ct))?.SheetPaths?.ToList()
            ?? throw new InvalidOperationException($"Spelling session {sessionId} has no sheet list.");
        var index = paths.IndexOf(oldBlobPath);
        if (index < 0) throw new InvalidOperationException($"Sheet '{oldBlobPath}' is not listed on spelling session {sessionId}.");
        paths[index] = newBlobPath;
        await Session(sessionId).Set(r => r.SheetPaths, paths).Update(cancellationToken: ct);
        return index;
    }

    public async Task<int> UndoSheetEditAsync(Guid sessionId, string blobPath, CancellationToken ct = default)
    {
        var paths = (await Session(sessionId).Single(ct))?.SheetPaths
            ?? throw new InvalidOperationException($"Spelling session {sessionId} has no sheet list.");
        if (paths.Count <= 1) return 0;

        var dropped = paths.Where(p => p != blobPath).ToList();
        await Session(sessionId).Set(r => r.SheetPaths, new List<string> { blobPath }).Update(cancellationToken: ct);
        // Words marked on a dropped sheet now rest on the base draw.
        await _supabase.From<SupabaseSpellingSubmissionRow>()
            .Where(r => r.SessionId == sessionId)
            .Filter("blob_path", Operator.In, dropped.Cast<object>().ToList())
            .Set(r => r.BlobPath!, blobPath)
            .Update(cancellationToken: ct);
        foreach (var path in dropped)
        {
            try { await _blob.DeleteAsync(path, ct); }
            catch (Exception ex) { _logger.LogWarning(ex, "Deleting dropped sheet {Path} failed", path); }
        }
        return 0;
    }

    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default) =>
        await Session(sessionId).Delete(cancellationToken: ct);

    private Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSpellingSessionRow> Session(Guid sessionId) =>
        _supabase.From<SupabaseSpellingSessionRow>().Where(r => r.Id == sessionId);

    private Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSpellingSubmissionRow> Submission(Guid submissionId) =>
        _supabase.From<SupabaseSpellingSubmissionRow>().Where(r => r.Id == submissionId);

    /// <summary>The signed-in family's sessions (the scope the family's row policy gives).</summary>
    private Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSpellingSessionRow> OfFamily(
        Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSpellingSessionRow> query) =>
        _auth.TryGetAccessTokenSync() is { } token ? query.Where(r => r.FamilyId == token.FamilyId) : query;

    private Guid CurrentAuthUserId() => _auth.CurrentAuthUserId
        ?? throw new InvalidOperationException("Not connected — sign in to upload spelling work.");

    /// <summary>Newest first; empty (logged) on error.</summary>
    private async Task<IReadOnlyList<SpellingSession>> ReadSessionsAsync(
        Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSpellingSessionRow> query, string what, CancellationToken ct)
    {
        try
        {
            var response = await query.Order(r => r.StartedAt, Ordering.Descending).Get(ct);
            return response.Models.Select(Map).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading spelling sessions {What} failed", what);
            return [];
        }
    }

    /// <summary>Keeps a submission's current marking so a later restore can put it back.</summary>
    private async Task KeepMarkingAsync(Guid submissionId, string? appVersion, CancellationToken ct)
    {
        if (await Submission(submissionId).Single(ct) is not { } current) return;
        await _supabase.From<SupabaseSpellingMarkingHistoryRow>().Insert(new SupabaseSpellingMarkingHistoryRow
        {
            SessionId = current.SessionId,
            SubmissionId = submissionId,
            Marking = JsonSerializer.Serialize(current),
            AppVersion = appVersion,
        }, cancellationToken: ct);
    }

    private static string ModeText(SpellingMode mode) => mode.ToString().ToLowerInvariant();

    private static SpellingSession Map(SupabaseSpellingSessionRow row) => new()
    {
        Id = row.Id,
        UserId = row.UserId,
        BookId = row.BookId,
        BookTitleSnapshot = row.BookTitleSnapshot,
        SectionIndex = row.SectionIndex,
        Mode = Enum.TryParse<SpellingMode>(row.Mode, ignoreCase: true, out var mode) ? mode : SpellingMode.Write,
        StartedAt = row.StartedAt,
        CompletedAt = row.CompletedAt,
        OverallMark = row.OverallMark,
        WordsTotal = row.WordsTotal,
        WordsCorrect = row.WordsCorrect,
        NeedsPhoto = row.NeedsPhoto,
        SheetPaths = row.SheetPaths,
        AnalysisAppVersion = row.AnalysisAppVersion,
        AnalysedAt = row.AnalysedAt,
    };

    private static SpellingSubmission Map(SupabaseSpellingSubmissionRow row) => new()
    {
        Id = row.Id,
        SessionId = row.SessionId,
        WordText = row.WordText,
        Kind = Enum.TryParse<SpellingSubmissionKind>(row.Kind, ignoreCase: true, out var kind) ? kind : SpellingSubmissionKind.Handwriting,
        BlobPath = row.BlobPath,
        CropBlobPath = row.CropBlobPath,
        OriginalBlobPath = row.OriginalBlobPath,
        CropX = row.CropX,
        CropY = row.CropY,
        CropW = row.CropW,
        CropH = row.CropH,
        IsCorrect = row.IsCorrect,
        CorrectnessMark = row.CorrectnessMark,
        Transcription = row.Transcription,
        PenmanshipNotes = row.PenmanshipNotes,
        ComponentFeedback = row.ComponentFeedback,
        Suggestions = row.Suggestions,
        Feedback = row.Feedback,
        Confidence = Enum.TryParse<SpellingConfidence>(row.Confidence, ignoreCase: true, out var confidence) ? confidence : null,
        NeedsParentReview = row.NeedsParentReview,
        ParentOverrideMark = row.ParentOverrideMark,
        DurationMs = row.DurationMs,
        SpeechStartMs = row.SpeechStartMs,
        SpeechEndMs = row.SpeechEndMs,
        CreatedAt = row.CreatedAt,
    };
}

/// <summary>A submission's marking (the row as it stood) before a re-check replaced it.</summary>
[Table("spelling_marking_history")]
internal class SupabaseSpellingMarkingHistoryRow : BaseModel
{
    [PrimaryKey("id", false)] public Guid Id { get; set; }
    [Column("session_id")] public Guid SessionId { get; set; }
    [Column("submission_id")] public Guid SubmissionId { get; set; }
    [Column("marking")] public string Marking { get; set; } = "{}";
    [Column("app_version")] public string? AppVersion { get; set; }
    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)] public DateTimeOffset CreatedAt { get; set; }
}
