/*
 * Stores oral sessions in Supabase tables through the Postgrest client, together with their turns,
 * feedback items and per-area feedback overrides, and maps domain objects to row types and back.
 * StartAsync creates a session and returns the id the database assigns. Every other method works
 * from that id, filtering rows by id or session_id. Turns are added one at a time and read back in
 * turn_index order, and their help counters can be rewritten later by session and turn index.
 * Feedback for a session is replaced as a whole, overrides are kept per area and written by
 * upsert, and turn audio goes to optional blob storage under a key built from the session and
 * turn.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Oral;
using Supabase;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed partial class SupabaseOralSessionRepository : IOralSessionRepository
{
    /// <summary>
    /// Postgrest client used for every table read and write in this class.
    /// </summary>
    private readonly Client _supabase;
    /// <summary>
    /// Read in SetOverrideAsync for the display name stored with an override.
    /// </summary>
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseOralSessionRepository> _logger;
    /// <summary>
    /// Optional. When it is null, UploadTurnAudioAsync uploads nothing and returns null.
    /// </summary>
    private readonly IBlobStorageService? _blob;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SupabaseOralSessionRepository(Client supabase, IAuthService auth, ILogger<SupabaseOralSessionRepository> logger, IBlobStorageService? blob = null)
    {
        // Dependencies are stored as given; blob may be left out, which turns off audio upload.
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
        _blob = blob;
    }

    /// <summary>
    /// Maps the session to a row, inserts it and returns the new id. A default StartedAt becomes
    /// the current UTC time, a null Language is stored as an empty string, and Rung is narrowed to
    /// short, so a Rung value outside the short range would not keep its value.
    /// </summary>
    public async Task<Guid> StartAsync(OralSession session, CancellationToken ct = default)
    {
        // The id is assigned by the database, not taken from the session.
        var row = new SupabaseOralSessionRow
        {
            UserId = session.UserId,
            FamilyId = session.FamilyId,
            BookId = session.BookId,
            BookTitleSnapshot = session.BookTitleSnapshot,
            PageNumber = session.PageNumber,
            Language = session.Language ?? string.Empty,
            Rung = (short)session.Rung,
            StimulusKind = session.StimulusKind,
            LevelLabel = session.LevelLabel,
            GlossLanguage = session.GlossLanguage,
            ConversationId = session.ConversationId,
            ReadingSessionId = session.ReadingSessionId,
            VideoClipId = session.VideoClipId,
            VideoTitleSnapshot = session.VideoTitleSnapshot,
            StartedAt = session.StartedAt == default ? DateTimeOffset.UtcNow : session.StartedAt,
            CompletedAt = session.CompletedAt,
        };

        // The insert result carries the inserted rows in Models, and only the first one is read.
        var result = await _supabase.From<SupabaseOralSessionRow>().Insert(row, cancellationToken: ct);
        var inserted = result.Models.FirstOrDefault();
        // Throws if the insert returned no row or a row without an id, so callers never get an
        // empty Guid.
        if (inserted is null || inserted.Id == Guid.Empty)
            throw new InvalidOperationException("Supabase did not return the created oral session id.");
        return inserted.Id;
    }

    /// <summary>
    /// Looks up a single session by comparing the id column with the Guid's string form, capped at
    /// one row, and maps it through ToOralSession.
    /// </summary>
    public async Task<OralSession?> GetAsync(Guid sessionId, CancellationToken ct = default)
    {
        var result = await _supabase.From<SupabaseOralSessionRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Limit(1)
            .Get(ct);

        // Returns null when no session has this id.
        return result.Models.Select(ToOralSession).FirstOrDefault();
    }

    /// <summary>
    /// limit caps the number of rows returned, so the default of 30 gives the 30 most recent
    /// sessions. A user id is matched against user_id in its string form.
    /// </summary>
    public async Task<IReadOnlyList<OralSession>> GetRecentAsync(Guid? userId = null, int limit = 30, CancellationToken ct = default)
    {
        // Newest first in both branches. With no userId, sessions of all users are listed.
        var result = await (userId is null
            ? _supabase.From<SupabaseOralSessionRow>()
                .Order("started_at", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get(ct)
            : _supabase.From<SupabaseOralSessionRow>()
                .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId.Value.ToString())
                .Order("started_at", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get(ct));

        return result.Models.Select(ToOralSession).ToList();
    }

    /// <summary>
    /// A null completedAt is written as the current UTC time, so every call leaves the session with
    /// a completion time. For example, passing only a conversation id stamps the session as
    /// completed now.
    /// </summary>
    public async Task UpdateSessionAsync(Guid sessionId, string conversationId, DateTimeOffset? completedAt = null, CancellationToken ct = default)
    {
        // Only these two columns are written; the rest of the row stays as stored.
        await _supabase.From<SupabaseOralSessionRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Set(x => x.ConversationId!, conversationId)
            .Set(x => x.CompletedAt!, completedAt ?? DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// Copies every turn field onto a new row, and a default CreatedAt becomes the current UTC
    /// time. Within a session, a turn is identified by its TurnIndex, which UpdateHelpAsync and
    /// UploadTurnAudioAsync also take.
    /// </summary>
    public async Task AddTurnAsync(OralTurn turn, CancellationToken ct = default)
    {
        var row = new SupabaseOralTurnRow
        {
            SessionId = turn.SessionId,
            TurnIndex = turn.TurnIndex,
            Speaker = turn.Speaker,
            Text = turn.Text,
            English = turn.English,
            Gloss = turn.Gloss,
            AudioPath = turn.AudioPath,
            AsrRoute = turn.AsrRoute,
            DurationMs = turn.DurationMs,
            Replays = turn.Replays,
            SlowerUsed = turn.SlowerUsed,
            EnglishUsed = turn.EnglishUsed,
            CreatedAt = turn.CreatedAt == default ? DateTimeOffset.UtcNow : turn.CreatedAt,
        };

        // The insert result is not read, so the caller gets no row back.
        await _supabase.From<SupabaseOralTurnRow>().Insert(row, cancellationToken: ct);
    }

    /// <summary>
    /// Writes only the is_embargoed column of the matching session. The flag is set here and never
    /// cleared.
    /// </summary>
    public async Task SetEmbargoedAsync(Guid sessionId, CancellationToken ct = default)
    {
        await _supabase.From<SupabaseOralSessionRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Set(x => x.IsEmbargoed, true)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// Runs two queries one after the other, one for the feedback rows and one for the override
    /// rows of the session. Each row goes through a parse step, a validity check and a mapping step
    /// before the two lists are returned together.
    /// </summary>
    public async Task<(IReadOnlyList<OralFeedbackItem> Items, IReadOnlyList<OralFeedbackOverride> Overrides)> GetFeedbackAsync(Guid sessionId, CancellationToken ct = default)
    {
        var rowsResult = await _supabase.From<SupabaseOralFeedbackRow>()
            .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Get(ct);

        var overridesResult = await _supabase.From<SupabaseOralFeedbackOverrideRow>()
            .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Get(ct);

        // Entries that fail validation are dropped rather than failing the whole read.
        var items = rowsResult.Models
            .Select(ParseFeedbackRow)
            .Where(IsValidFeedbackEntry)
            .Select(ToFeedbackItem)
            .ToList();

        // Overrides pass through the same three steps, using their own parse, check and mapping
        // methods.
        var overrides = overridesResult.Models
            .Select(ParseOverrideRow)
            .Where(IsValidOverrideEntry)
            .Select(ToFeedbackOverride)
            .ToList();

        return (items, overrides);
    }

    public async Task SaveFeedbackAsync(Guid sessionId, IReadOnlyList<OralFeedbackItem> items, string model, CancellationToken ct = default)
    {
        // Delete first, then insert. If the insert fails, the session is left with no feedback
        // rows.
        await _supabase.From<SupabaseOralFeedbackRow>()
            .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Delete(cancellationToken: ct);

        // An empty list just clears the session's feedback.
        if (items.Count == 0)
            return;

        // Each item becomes a row tagged with the session id, and all rows are sent in a single
        // insert call.
        var rows = items.Select(item => ToFeedbackRow(sessionId, item)).ToList();
        await _supabase.From<SupabaseOralFeedbackRow>().Insert(rows, cancellationToken: ct);
    }

    /// <summary>
    /// Each area of a session has at most one override. The area is converted with AreaToWire for
    /// both the delete filter and the stored row, so both paths match the same stored value.
    /// </summary>
    public async Task SetOverrideAsync(Guid sessionId, OralFeedbackArea area, OralBand? band, CancellationToken ct = default)
    {
        // A null band clears the area's override.
        if (band is null)
        {
            await _supabase.From<SupabaseOralFeedbackOverrideRow>()
                .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
                .Filter("area", Supabase.Postgrest.Constants.Operator.Equals, AreaToWire(area))
                .Delete(cancellationToken: ct);
            return;
        }

        // The band is stored as its enum member name. When no display name is available,
        // OverriddenByName is an empty string.
        var row = new SupabaseOralFeedbackOverrideRow
        {
            SessionId = sessionId,
            Area = AreaToWire(area),
            Band = band.Value.ToString(),
            OverriddenByName = _auth.CurrentDisplayName ?? string.Empty
        };

        // The upsert inserts the row, or updates the existing row when it conflicts on the table's
        // key.
        await _supabase.From<SupabaseOralFeedbackOverrideRow>().Upsert(row, cancellationToken: ct);
    }

    /// <summary>
    /// Ascending turn_index returns the turns in the order of their indices.
    /// </summary>
    public async Task<IReadOnlyList<OralTurn>> GetTurnsAsync(Guid sessionId, CancellationToken ct = default)
    {
        var result = await _supabase.From<SupabaseOralTurnRow>()
            .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Order("turn_index", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get(ct);

        return result.Models.Select(ToOralTurn).ToList();
    }

    public async Task<string> UploadTurnAudioAsync(Guid sessionId, int turnIndex, Stream audio, string contentType, CancellationToken ct = default)
    {
        if (_blob is null)
            return null!;
        // "N" drops the hyphens from the Guid, so for turn 3 the key is "sessions/<32 hex
        // digits>/turn-3.webm". The extension is always .webm, whatever the content type.
        // Re-uploading the same session and turn gives the same key.
        var key = $"sessions/{sessionId:N}/turn-{turnIndex}.webm";
        // The stream and content type are passed through unchanged, and whatever the blob service
        // returns becomes the result.
        return await _blob.UploadAsync(OralTurnAudio.BucketName, key, audio, contentType, ct);
    }

    /// <summary>
    /// Targets a single turn by session_id and turn_index and overwrites the three help columns
    /// with the given values rather than adding to them. For example, passing replays 2 stores 2,
    /// whatever was stored before.
    /// </summary>
    public async Task UpdateHelpAsync(Guid sessionId, int turnIndex, int replays, bool slowerUsed, bool englishUsed,
        CancellationToken ct = default)
    {
        await _supabase.From<SupabaseOralTurnRow>()
            .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Filter("turn_index", Supabase.Postgrest.Constants.Operator.Equals, turnIndex)
            .Set(x => x.Replays, replays)
            .Set(x => x.SlowerUsed, slowerUsed)
            .Set(x => x.EnglishUsed, englishUsed)
            .Update(cancellationToken: ct);
    }

    /// <summary>Turns, feedback and overrides go with the session (ON DELETE CASCADE).</summary>
    public async Task DeleteAsync(Guid sessionId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseOralSessionRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.ToString())
            .Delete(cancellationToken: ct);
}
