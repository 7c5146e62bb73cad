/*
 * Keeps reading sessions in Supabase tables, with their analysis, mark overrides, comprehension
 * answers and report views, and keeps each session's recordings in blob storage. A session row is
 * inserted as InProgress by StartAsync, gets its recording from AttachRecordingAsync, and is
 * marked Completed by CompleteAsync, which also upserts the analysis. ReplaceRecordingAsync and
 * RestoreOriginalRecordingAsync only change which blob path is played back, and the original path
 * stays on the row. The read methods map rows to domain types and join analyses and overrides in
 * memory, loading them in batches of session ids. Realtime changes to the sessions table are
 * raised as Changed events once the gate starts the subscription.
 */
using Microsoft.Extensions.Logging;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Models;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Cloud <see cref="ISessionRepository"/> implementation built on Supabase (PostgREST)
/// with Gotrue auth. Realtime row changes are forwarded to <see cref="Changed"/>.
/// </summary>
public sealed partial class SupabaseSessionRepository : ISessionRepository
{
    /// <summary>
    /// This one client serves every table query and the realtime subscription registered by
    /// Subscribe.
    /// </summary>
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly IBlobStorageService _blob;
    private readonly EdgeFunctionClient _edge;
    private readonly ILogger<SupabaseSessionRepository> _logger;

    /// <summary>
    /// FamilyMaxRows equals ten pages of FamilyPageSize (5000 / 500 = 10).
    /// </summary>
    public const int FamilyPageSize = 500;
    /// <summary>
    /// GetForFamilyAsync stops asking for pages once it holds this many rows. The cap is a whole
    /// multiple of FamilyPageSize, so the result never goes past it.
    /// </summary>
    public const int FamilyMaxRows = 5000;
    /// <summary>
    /// The number of session ids placed in one session_id IN filter when GetScoresForUserAsync
    /// loads analyses. For example, 120 sessions take three queries, of 50, 50 and 20 ids.
    /// </summary>
    private const int ScoreBatchSize = 50;
    /// <summary>
    /// The batch size GetAlignmentsForUserAsync uses for both its analysis and its override
    /// queries. For example, 130 sessions take three queries of each kind, with 60, 60 and 10 ids.
    /// </summary>
    private const int AlignmentBatchSize = 60;

    public SupabaseSessionRepository(
        Supabase.Client supabase,
        IAuthService auth,
        IBlobStorageService blob,
        IRealtimeConnectionGate realtimeGate,
        EdgeFunctionClient edge,
        ILogger<SupabaseSessionRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _blob = blob;
        _edge = edge;
        _logger = logger;

        // Subscribe is handed to the gate rather than called here, so the gate decides when the
        // realtime subscription starts.
        realtimeGate.SubscribeInBackground("reading_sessions", Subscribe);
    }

    /// <summary>
    /// Raised when a cloud session row changes.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<ReadingSession>>? Changed;

    #region Realtime

    /// <summary>
    /// Turns one Postgres change into one Changed event. Rows from other tables give Empty, and
    /// session rows give Withheld with the mapped sessions or with null.
    /// </summary>
    private void HandleRealtime(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        // Changes to tables other than ReadingSession only signal a re-query.
        if (!string.Equals(change.Payload?.Data?.Table, "ReadingSession", StringComparison.OrdinalIgnoreCase))
        {
            // A missing payload or table name also lands here, since a null table never equals
            // "ReadingSession".
            Changed?.Invoke(this, RepositoryChangedEventArgs<ReadingSession>.Empty);
            return;
        }

        // Delete events read OldModel and keep only the Id, so listeners get a stub session. An
        // unknown event type or a row that fails to map yields null.
        var affected = change.Payload?.Data?.Type switch
        {
            Supabase.Realtime.Constants.EventType.Insert => change.Model<SupabaseSessionRow>() is { } insertRow
                ? new[] { MapSession(insertRow) }
                : null,
            Supabase.Realtime.Constants.EventType.Update => change.Model<SupabaseSessionRow>() is { } updateRow
                ? new[] { MapSession(updateRow) }
                : null,
            Supabase.Realtime.Constants.EventType.Delete => change.OldModel<SupabaseSessionRow>() is { } deleteRow
                ? new[] { new ReadingSession { Id = deleteRow.Id } }
                : null,
            _ => null,
        };
        // Raised even when affected is null, so listeners still learn that something changed.
        Changed?.Invoke(this, RepositoryChangedEventArgs<ReadingSession>.Withheld(affected));
    }

    /// <summary>
    /// Listens for every change type on the table that SupabaseSessionRow maps to and sends each
    /// change to HandleRealtime. The gate calls this; the constructor only registers it.
    /// </summary>
    private Task Subscribe() =>
        _supabase.From<SupabaseSessionRow>().On(PostgresChangesOptions.ListenType.All, HandleRealtime);

    #endregion

    /// <summary>Recordings live in this bucket under <c>{user}/sessions/{session}/</c>.</summary>
    private const string RecordingsBucket = "recordings";

    /// <summary>
    /// Inserts an InProgress row for the user and returns the id read back from the insert
    /// response. The caller needs that id for every later call on the session.
    /// </summary>
    public async Task<Guid> StartAsync(Guid userId, Guid? bookId, SessionMode mode,
        string? deviceName, string? appVersion,
        Guid? captureId = null, string? captureKind = null, string? echoUnit = null,
        DateTimeOffset? startedAt = null, CancellationToken ct = default)
    {
        // One timestamp fills UpdatedAt and, when no startedAt is given, StartedAt too, so a new
        // row has both equal.
        var now = DateTimeOffset.UtcNow;
        var response = await _supabase.From<SupabaseSessionRow>().Insert(new SupabaseSessionRow
        {
            UserId = userId,
            BookId = bookId,
            StartedAt = startedAt ?? now,
            Mode = mode,
            Status = SessionStatus.InProgress,
            DeviceName = deviceName,
            AppVersion = appVersion,
            CaptureId = captureId,
            CaptureKind = captureKind,
            EchoUnit = echoUnit,
            UpdatedAt = now,
        }, cancellationToken: ct);
        // An insert that returns no rows throws here, so the method never returns a made-up Guid.
        return response.Models.FirstOrDefault()?.Id
            ?? throw new InvalidOperationException("No row returned from insert reading_sessions.");
    }

    /// <summary>The upload is both the sealed original and the recording played back.</summary>
    public async Task AttachRecordingAsync(Guid sessionId, Stream audio, string contentType, CancellationToken ct = default)
    {
        // The row is loaded first, so an unknown id fails before any upload, and so that its
        // UserId can go into the blob path.
        var session = await RequireRowAsync(sessionId, ct);
        // Keeps the subtype and drops any parameters. "audio/ogg; codecs=opus" gives ".ogg",
        // "audio/webm" gives ".webm", and a type with no slash, such as "opus", gives ".opus".
        var extension = "." + contentType.Split(';')[0].Split('/')[^1].Trim();
        // The row stores whatever path UploadAsync returns, which may differ from the path
        // requested here.
        var path = await _blob.UploadAsync(RecordingsBucket,
            $"{session.UserId}/sessions/{sessionId}/recording{extension}", audio, contentType, ct);
        // Both columns point at the same upload. A later ReplaceRecordingAsync then has an
        // original to keep, and RestoreOriginalRecordingAsync has one to go back to.
        await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.Id == sessionId)
            .Set(r => r.RecordingBlobPath!, path)
            .Set(r => r.OriginalRecordingBlobPath!, path)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>Stores the analysis (replacing one stored before) and marks the session completed.</summary>
    public async Task CompleteAsync(Guid sessionId, Analysis analysis, CancellationToken ct = default)
    {
        // Checked before any request, so a null analysis changes nothing.
        ArgumentNullException.ThrowIfNull(analysis);
        // Loading the row first makes an unknown session throw before any analysis row is written.
        // It also supplies the EndedAt that is kept below.
        var session = await RequireRowAsync(sessionId, ct);
        // An analysis whose GeneratedAt is still default(DateTimeOffset) is stamped with the
        // current time instead.
        await _supabase.From<SupabaseAnalysisRow>().Upsert(new SupabaseAnalysisRow
        {
            SessionId = sessionId,
            OverallScorePct = analysis.OverallScorePct,
            WordsExpected = analysis.WordsExpected,
            WordsCorrect = analysis.WordsCorrect,
            WordsMissed = analysis.WordsMissed,
            WordsSubstituted = analysis.WordsSubstituted,
            WordsInserted = analysis.WordsInserted,
            TranscriptJson = analysis.TranscriptJson,
            AlignmentJson = analysis.AlignmentJson,
            GeneratedAt = analysis.GeneratedAt == default ? DateTimeOffset.UtcNow : analysis.GeneratedAt,
            AnalysisAppVersion = analysis.AnalysisAppVersion,
            PartialWordsAttempted = analysis.PartialWordsAttempted,
            PartialWordsTotal = analysis.PartialWordsTotal,
            ReferenceScope = analysis.ReferenceScope,
        }, cancellationToken: ct);
        // The upsert and this update are separate requests. If the update fails, the analysis is
        // stored but the session does not become Completed.
        var now = DateTimeOffset.UtcNow;
        // An EndedAt already on the row is kept. Only a session without one gets now, which is
        // also written as UpdatedAt.
        await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.Id == sessionId)
            .Set(r => r.Status, SessionStatus.Completed)
            .Set(r => r.EndedAt!, session.EndedAt ?? now)
            .Set(r => r.UpdatedAt, now)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// A null from Single becomes a null session rather than an exception.
    /// </summary>
    public async Task<ReadingSession?> GetByIdAsync(Guid sessionId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseSessionRow>().Where(r => r.Id == sessionId).Single(ct) is { } row
            ? MapSession(row)
            : null;

    /// <summary>Newest first; <paramref name="from"/> is inclusive, <paramref name="to"/> exclusive.</summary>
    public async Task<IReadOnlyList<ReadingSession>> GetForUserAsync(
        Guid userId, DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken ct = default)
    {
        // InRange adds StartedAt bounds only for the values given. With neither from nor to, every
        // session of the user is returned.
        var query = InRange(_supabase.From<SupabaseSessionRow>().Where(r => r.UserId == userId), from, to);
        var response = await query.Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending).Get(ct);
        return response.Models.Select(MapSession).ToList();
    }

    /// <summary>
    /// The sessions of every member of the signed-in family, newest first, read
    /// <see cref="FamilyPageSize"/> rows at a time up to <see cref="FamilyMaxRows"/>.
    /// </summary>
    public async Task<IReadOnlyList<ReadingSession>> GetForFamilyAsync(
        DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken ct = default)
    {
        // A caller without a family gets an empty list, not an error.
        if (await _auth.GetFamilyIdAsync(ct) is not { } familyId) return [];
        var members = await _supabase.From<SupabasePublicUserRow>().Where(u => u.FamilyId == familyId).Get(ct);
        // The ids are boxed to object because the In filter takes a list of values.
        var memberIds = members.Models.Select(u => (object)u.Id).ToList();
        // Returning here also avoids sending a query with an empty IN list.
        if (memberIds.Count == 0) return [];

        var sessions = new List<ReadingSession>();
        // The filter and the ordering are set once. Each pass of the loop adds only the Range for
        // the next page.
        var query = InRange(_supabase.From<SupabaseSessionRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.In, memberIds), from, to)
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending);
        while (sessions.Count < FamilyMaxRows)
        {
            // Range bounds are inclusive at both ends, so the first page is rows 0 to 499 and the
            // second is 500 to 999.
            var page = await query.Range(sessions.Count, sessions.Count + FamilyPageSize - 1).Get(ct);
            sessions.AddRange(page.Models.Select(MapSession));
            // A page shorter than FamilyPageSize means the rows have run out. With exactly 1000
            // rows, the third request (1000 to 1499) comes back empty and ends the loop.
            if (page.Models.Count < FamilyPageSize) break;
        }
        return sessions;
    }

    /// <summary>
    /// Both user and book must match, so sessions with a null BookId never appear here.
    /// </summary>
    public async Task<IReadOnlyList<ReadingSession>> GetForUserAndBookAsync(Guid userId, Guid bookId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.UserId == userId && r.BookId == bookId)
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Get(ct);
        return response.Models.Select(MapSession).ToList();
    }

    /// <summary>
    /// Analyses are keyed by session id, so the result is that session's single analysis or null.
    /// </summary>
    public async Task<Analysis?> GetAnalysisAsync(Guid sessionId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseAnalysisRow>().Where(r => r.SessionId == sessionId).Single(ct) is { } row
            ? MapAnalysis(row)
            : null;

    /// <summary>
    /// Only UserId and UpdatedAt change, so the recording blobs stay under the previous user's
    /// folder.
    /// </summary>
    public async Task ReassignAsync(Guid sessionId, Guid newUserId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.Id == sessionId)
            .Set(r => r.UserId, newUserId)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        // The returned rows show whether the id matched, so an unknown session throws instead of
        // passing silently.
        if (response.Models.Count == 0) throw new InvalidOperationException($"Session not found: {sessionId}");
    }

    /// <summary>Removes the session's rows and its recording blobs; a missing session is a no-op.</summary>
    public async Task DeleteAsync(Guid sessionId, CancellationToken ct = default)
    {
        // The row is read directly rather than through RequireRowAsync, so a missing session
        // returns quietly.
        var session = await _supabase.From<SupabaseSessionRow>().Where(r => r.Id == sessionId).Single(ct);
        if (session is null) return;
        // OfType drops null paths. Distinct drops the repeat when both columns name the same blob,
        // as they do right after AttachRecordingAsync.
        foreach (var path in new[] { session.RecordingBlobPath, session.OriginalRecordingBlobPath }
                     .OfType<string>().Distinct())
        {
            // A blob that cannot be deleted is logged and skipped so the rows are still removed. A
            // cancellation still propagates.
            try { await _blob.DeleteAsync(path, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "recording {Path} of session {SessionId} could not be deleted", path, sessionId);
            }
        }
        // Rows that name the session are deleted before the session row itself, so none is left
        // pointing at a removed id.
        await _supabase.From<SupabaseMarkOverrideRow>().Where(r => r.SessionId == sessionId).Delete(cancellationToken: ct);
        await _supabase.From<SupabaseComprehensionRow>().Where(r => r.SessionId == sessionId).Delete(cancellationToken: ct);
        await _supabase.From<SupabaseAnalysisRow>().Where(r => r.SessionId == sessionId).Delete(cancellationToken: ct);
        await _supabase.From<SupabaseSessionRow>().Where(r => r.Id == sessionId).Delete(cancellationToken: ct);
    }

    /// <summary>
    /// Uploads the edited recording as the session's playback copy; the sealed original stays as
    /// it is. The copy has one fixed name, so a retry overwrites it.
    /// </summary>
    public async Task ReplaceRecordingAsync(Guid sessionId, string localOpusPath, CancellationToken ct = default)
    {
        // Only completed sessions can be edited, and this check runs before the local file is
        // opened.
        var session = await RequireRowAsync(sessionId, ct);
        if (session.Status != SessionStatus.Completed)
            throw new InvalidOperationException($"Session {sessionId} is not completed, so its recording cannot be edited.");
        string path;
        await using (var audio = File.OpenRead(localOpusPath))
        {
            // The edit keeps the format it was written in (a WAV on the desktop, which has no Opus encoder).
            var wav = Path.GetExtension(localOpusPath) == ".wav";
            // The extension check is case-sensitive. "take.WAV" is uploaded as recording.opus with
            // audio/ogg, as is any file whose extension is not exactly ".wav".
            path = await _blob.UploadAsync(RecordingsBucket,
                $"{session.UserId}/sessions/{sessionId}/editable/recording{(wav ? ".wav" : ".opus")}", audio, wav ? "audio/wav" : "audio/ogg", ct);
        }
        // An existing original path is kept. On a row that has only RecordingBlobPath, that path
        // becomes the original before playback moves to the edited copy.
        await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.Id == sessionId)
            .Set(r => r.OriginalRecordingBlobPath!, session.OriginalRecordingBlobPath ?? session.RecordingBlobPath)
            .Set(r => r.RecordingBlobPath!, path)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// Points playback back at the original. The edited blob stays in storage, and a later edit
    /// with the same extension writes over it.
    /// </summary>
    public async Task RestoreOriginalRecordingAsync(Guid sessionId, CancellationToken ct = default)
    {
        var session = await RequireRowAsync(sessionId, ct);
        // A session with no original throws rather than clearing its playback path.
        if (session.OriginalRecordingBlobPath is not { } original)
            throw new InvalidOperationException($"Session {sessionId} has no original recording to restore.");
        await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.Id == sessionId)
            .Set(r => r.RecordingBlobPath!, original)
            .Set(r => r.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// One row is enough to answer, so Limit(1) keeps the response small. In-progress sessions for
    /// the book do not count.
    /// </summary>
    public async Task<bool> HasSessionsForBookAsync(Guid bookId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.BookId == bookId && r.Status == SessionStatus.Completed)
            .Limit(1)
            .Get(ct);
        return response.Models.Count > 0;
    }

    /// <summary>Completed sessions with their analysis's accuracy, oldest first.</summary>
    public async Task<IReadOnlyList<SessionScore>> GetScoresForUserAsync(
        Guid userId, DateTimeOffset from, DateTimeOffset? to = null, CancellationToken ct = default)
    {
        // Unlike GetForUserAsync, from is required here, so the range always has a lower bound.
        var query = InRange(_supabase.From<SupabaseSessionRow>()
            .Where(r => r.UserId == userId && r.Status == SessionStatus.Completed), from, to);
        var sessions = (await query.Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Ascending).Get(ct)).Models;
        // Analyses are fetched ScoreBatchSize ids at a time and joined in memory by session id.
        var analyses = await AnalysesForAsync(sessions, ScoreBatchSize, ct);
        return sessions.Select(s =>
        {
            // A completed session with no analysis row still appears, with null AccuracyPct and
            // null WordsExpected.
            var analysis = analyses.GetValueOrDefault(s.Id);
            return new SessionScore(s.Id, s.BookId, s.StartedAt, IsComplete: true,
                AccuracyPct: analysis?.OverallScorePct, WordsExpected: analysis?.WordsExpected, EndedAt: s.EndedAt,
                CaptureId: s.CaptureId, CaptureKind: s.CaptureKind, EchoUnit: s.EchoUnit,
                BookTitleSnapshot: s.BookTitleSnapshot);
        }).ToList();
    }

    /// <summary>
    /// Completed book readings newest first, each with the alignment its analysis scored and the
    /// marks an evaluator corrected (the latest word on each position; a revert drops it).
    /// </summary>
    public async Task<IReadOnlyList<ReadingAlignmentSnapshot>> GetAlignmentsForUserAsync(
        Guid userId, DateTimeOffset from, int maxReadings, CancellationToken ct = default)
    {
        // Only completed sessions with a book, started at or after from, newest first. Math.Max
        // turns a negative maxReadings into a limit of 0.
        var sessions = (await _supabase.From<SupabaseSessionRow>()
            .Where(r => r.UserId == userId && r.Status == SessionStatus.Completed && r.BookId != null && r.StartedAt >= from)
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(Math.Max(0, maxReadings))
            .Get(ct)).Models;
        var analyses = await AnalysesForAsync(sessions, AlignmentBatchSize, ct);
        // Groups the overrides by session, keeping their order by id within each session so they
        // can be replayed below.
        var overrides = new Dictionary<Guid, List<SupabaseMarkOverrideRow>>();
        foreach (var batch in sessions.Select(s => (object)s.Id).Chunk(AlignmentBatchSize))
        {
            // Ascending id gives the order the rows were inserted in, so a later row for the same
            // position replaces an earlier one during the replay.
            var rows = await _supabase.From<SupabaseMarkOverrideRow>()
                .Filter("session_id", Supabase.Postgrest.Constants.Operator.In, batch.ToList())
                .Order(r => r.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get(ct);
            foreach (var row in rows.Models)
            {
                if (!overrides.TryGetValue(row.SessionId, out var list)) overrides[row.SessionId] = list = [];
                list.Add(row);
            }
        }
        // Sessions without an analysis are dropped here, unlike in GetScoresForUserAsync.
        return sessions.Where(s => analyses.ContainsKey(s.Id)).Select(s =>
        {
            var marks = new Dictionary<int, AlignmentType>();
            // Replayed in id order. If index 7 is marked A and then B, it ends as B. A revert
            // after that removes index 7, so the alignment's own mark stands.
            foreach (var mark in overrides.GetValueOrDefault(s.Id) ?? [])
            {
                if (mark.IsRevert) marks.Remove(mark.ReferenceIndex);
                else marks[mark.ReferenceIndex] = ParseMark(mark.CorrectedType);
            }
            // The indexer is safe here because the Where above kept only sessions that have an
            // analysis.
            return new ReadingAlignmentSnapshot(s.Id, s.BookId, s.StartedAt, ReadAlignment(analyses[s.Id].AlignmentJson), marks);
        }).ToList();
    }

    /// <summary>
    /// Minimal return means nothing is read back. ViewedBy is whatever CurrentUserId holds, which
    /// may be null.
    /// </summary>
    public async Task RecordReportViewAsync(Guid readerId, Guid bookId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseReportViewRow>().Insert(new SupabaseReportViewRow
        {
            ReaderId = readerId,
            BookId = bookId,
            ViewedBy = _auth.CurrentUserId,
            ViewedAt = DateTimeOffset.UtcNow,
        }, new Supabase.Postgrest.QueryOptions { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Minimal }, ct);

    /// <summary>
    /// Every override row is returned in id order, reverts included. Unlike
    /// GetAlignmentsForUserAsync, nothing is collapsed per position.
    /// </summary>
    public async Task<IReadOnlyList<ReadingMarkOverride>> GetMarkOverridesAsync(Guid sessionId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseMarkOverrideRow>()
            .Where(r => r.SessionId == sessionId)
            .Order(r => r.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get(ct);
        // A CorrectedType that ParseMark cannot read comes back as Match.
        return response.Models
            .Select(r => new ReadingMarkOverride(r.Id, r.ReferenceIndex, ParseMark(r.CorrectedType), r.IsRevert, r.Reason,
                r.OverriddenByName, r.CreatedAt))
            .ToList();
    }

    /// <summary>
    /// Replaces the overrides and writes the re-scored counts onto the stored analysis; with no
    /// overrides the caller passes the shipped score, which is written back the same way.
    /// </summary>
    public async Task SetMarkOverridesAsync(Guid sessionId, IReadOnlyList<MarkOverride> overrides,
        ReadingScoreSummary score, string? reason, CancellationToken ct = default)
    {
        // Deleting first makes the list passed in the whole set. The delete and the insert are
        // separate requests, so a failure between them leaves the session with no overrides.
        await _supabase.From<SupabaseMarkOverrideRow>().Where(r => r.SessionId == sessionId).Delete(cancellationToken: ct);
        if (overrides.Count > 0)
        {
            var now = DateTimeOffset.UtcNow;
            // IsRevert is never set here, so every saved row is a plain mark. CorrectedType is
            // stored lowercase, which ParseMark reads back case-insensitively.
            await _supabase.From<SupabaseMarkOverrideRow>().Insert(overrides.Select(o => new SupabaseMarkOverrideRow
            {
                SessionId = sessionId,
                ReferenceIndex = o.ReferenceIndex,
                CorrectedType = o.CorrectedType.ToString().ToLowerInvariant(),
                Reason = reason,
                OverriddenByName = _auth.CurrentDisplayName,
                CreatedAt = now,
            }).ToList(), cancellationToken: ct);
        }
        // Runs even with no overrides. If the session has no analysis row, the update matches
        // nothing and no score is stored.
        await _supabase.From<SupabaseAnalysisRow>()
            .Where(r => r.SessionId == sessionId)
            .Set(r => r.OverallScorePct, score.ScorePct)
            .Set(r => r.WordsExpected, score.Expected)
            .Set(r => r.WordsCorrect, score.Correct)
            .Set(r => r.WordsMissed, score.Missed)
            .Set(r => r.WordsSubstituted, score.Substituted)
            .Set(r => r.WordsInserted, score.Inserted)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// A null prompt becomes "", null options become an empty list, and an unreadable skill becomes
    /// the default ComprehensionSkill.
    /// </summary>
    public async Task<IReadOnlyList<ComprehensionItem>> GetComprehensionAsync(Guid sessionId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseComprehensionRow>()
            .Where(r => r.SessionId == sessionId)
            .Order(r => r.QuestionIndex, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get(ct);
        return response.Models.Select(r => new ComprehensionItem
        {
            QuestionIndex = r.QuestionIndex,
            Prompt = r.Prompt ?? "",
            Options = r.Options ?? [],
            CorrectIndex = r.CorrectIndex,
            SelectedIndex = r.SelectedIndex,
            Skill = Enum.TryParse<ComprehensionSkill>(r.Skill, ignoreCase: true, out var skill) ? skill : default,
        }).ToList();
    }

    /// <summary>Stores the items in the order given, replacing what the session held.</summary>
    public async Task SaveComprehensionAsync(Guid sessionId, IReadOnlyList<ComprehensionItem> items, CancellationToken ct = default)
    {
        // Same replace pattern as the overrides. An empty list just clears the session's answers.
        await _supabase.From<SupabaseComprehensionRow>().Where(r => r.SessionId == sessionId).Delete(cancellationToken: ct);
        if (items.Count == 0) return;
        // Options are copied into a new collection for each row, and the skill is stored
        // lowercase, which the case-insensitive parse in GetComprehensionAsync accepts.
        await _supabase.From<SupabaseComprehensionRow>().Insert(items.Select(i => new SupabaseComprehensionRow
        {
            SessionId = sessionId,
            QuestionIndex = i.QuestionIndex,
            Prompt = i.Prompt,
            Options = [.. i.Options],
            CorrectIndex = i.CorrectIndex,
            SelectedIndex = i.SelectedIndex,
            Skill = i.Skill.ToString().ToLowerInvariant(),
        }).ToList(), cancellationToken: ct);
    }

    /// <summary>
    /// Only one analysis is kept per session (analyses is keyed by session), so there is no earlier
    /// pick to go back to: nothing is written and the result is null.
    /// </summary>
    public Task<double?> RestorePreviousAnalysisAsync(Guid sessionId, string? appVersion = null, CancellationToken ct = default) =>
        Task.FromResult<double?>(null);

    /// <summary>
    /// A session keeps only the analysis it holds, which is already its own page's, so there is
    /// nothing to substitute: nothing is written and the result is null.
    /// </summary>
    public Task<double?> RestorePageScopedAnalysisAsync(Guid sessionId, string? appVersion = null, CancellationToken ct = default) =>
        Task.FromResult<double?>(null);

    /// <summary>
    /// Used by methods that must act on an existing session. A missing row throws here instead of
    /// reaching their writes.
    /// </summary>
    private async Task<SupabaseSessionRow> RequireRowAsync(Guid sessionId, CancellationToken ct) =>
        await _supabase.From<SupabaseSessionRow>().Where(r => r.Id == sessionId).Single(ct)
            ?? throw new InvalidOperationException($"Session not found: {sessionId}");

    /// <summary>
    /// The bounds are half-open. With to set to midnight, a session started exactly at midnight is
    /// excluded, and one started exactly at from is included.
    /// </summary>
    private static Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSessionRow> InRange(
        Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSessionRow> query, DateTimeOffset? from, DateTimeOffset? to)
    {
        if (from is { } start) query = query.Where(r => r.StartedAt >= start);
        if (to is { } end) query = query.Where(r => r.StartedAt < end);
        return query;
    }

    /// <summary>
    /// The map holds entries only for sessions that have an analysis. An empty session list sends
    /// no request and returns an empty map.
    /// </summary>
    private async Task<Dictionary<Guid, SupabaseAnalysisRow>> AnalysesForAsync(
        IReadOnlyList<SupabaseSessionRow> sessions, int batchSize, CancellationToken ct)
    {
        var analyses = new Dictionary<Guid, SupabaseAnalysisRow>();
        foreach (var batch in sessions.Select(s => (object)s.Id).Chunk(batchSize))
        {
            var rows = await _supabase.From<SupabaseAnalysisRow>()
                .Filter("session_id", Supabase.Postgrest.Constants.Operator.In, batch.ToList())
                .Get(ct);
            foreach (var row in rows.Models) analyses[row.SessionId] = row;
        }
        return analyses;
    }

    /// <summary>The alignment as the savers write it (JsonSerializer defaults); unreadable text gives none.</summary>
    private static IReadOnlyList<CharAlignment> ReadAlignment(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        // A JSON null literal deserializes to null and also falls back to an empty list.
        try { return JsonSerializer.Deserialize<List<CharAlignment>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Null or unknown text becomes Match, so an unreadable mark reads as a correct word.
    /// </summary>
    private static AlignmentType ParseMark(string type) =>
        Enum.TryParse<AlignmentType>(type, ignoreCase: true, out var parsed) ? parsed : AlignmentType.Match;

    /// <summary>
    /// A field-for-field copy, also used for realtime insert and update payloads.
    /// </summary>
    private static ReadingSession MapSession(SupabaseSessionRow row) => new()
    {
        Id = row.Id,
        UserId = row.UserId,
        BookId = row.BookId,
        StartedAt = row.StartedAt,
        EndedAt = row.EndedAt,
        Mode = row.Mode,
        Status = row.Status,
        DeviceName = row.DeviceName,
        AppVersion = row.AppVersion,
        Remark = row.Remark,
        RecordingBlobPath = row.RecordingBlobPath,
        OriginalRecordingBlobPath = row.OriginalRecordingBlobPath,
        CaptureId = row.CaptureId,
        CaptureKind = row.CaptureKind,
        EchoUnit = row.EchoUnit,
        BookTitleSnapshot = row.BookTitleSnapshot,
        UpdatedAt = row.UpdatedAt,
    };

    /// <summary>
    /// The inverse of the row CompleteAsync builds, except that a GeneratedAt it filled in comes
    /// back as that stored time.
    /// </summary>
    private static Analysis MapAnalysis(SupabaseAnalysisRow row) => new()
    {
        SessionId = row.SessionId,
        OverallScorePct = row.OverallScorePct,
        WordsExpected = row.WordsExpected,
        WordsCorrect = row.WordsCorrect,
        WordsMissed = row.WordsMissed,
        WordsSubstituted = row.WordsSubstituted,
        WordsInserted = row.WordsInserted,
        TranscriptJson = row.TranscriptJson,
        AlignmentJson = row.AlignmentJson,
        GeneratedAt = row.GeneratedAt,
        AnalysisAppVersion = row.AnalysisAppVersion,
        PartialWordsAttempted = row.PartialWordsAttempted,
        PartialWordsTotal = row.PartialWordsTotal,
        ReferenceScope = row.ReferenceScope,
    };
}
