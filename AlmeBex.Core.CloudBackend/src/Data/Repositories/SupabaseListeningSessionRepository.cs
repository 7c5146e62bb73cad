/*
 * Stores listening sessions in Supabase as one session row plus child rows for comprehension
 * checks and answer overrides, each child keyed by the session Id. SaveAsync upserts the session
 * first and then writes both child sets. GetAsync and GetForUserAsync read session rows, then the
 * child rows, sort the children by QuestionIndex and rebuild domain objects through MapSession,
 * MapItem and MapOverride. SetOverridesAsync replaces a session's overrides by deleting and then
 * inserting. The repository keeps no cache; every call queries the client directly.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Listening;
using AlmeBex.Core.Reader.Annotations;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Remote-only by design: there is no SQLite mirror table for listening sessions.
/// </summary>
public sealed class SupabaseListeningSessionRepository : IListeningSessionRepository
{
    /// <summary>
    /// Every method builds a fresh query from this client through From&lt;T&gt;(), so no query
    /// state carries over between calls.
    /// </summary>
    private readonly Supabase.Client _supabase;
    /// <summary>
    /// Used only by InsertOverridesAsync, to stamp the signed-in user's display name onto each
    /// override row.
    /// </summary>
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseListeningSessionRepository> _logger;

    public SupabaseListeningSessionRepository(
        Supabase.Client supabase,
        IAuthService auth,
        ILogger<SupabaseListeningSessionRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }

    /// <summary>
    /// The session row goes in first because its Id is the foreign key for the check and override
    /// rows. Those two child writes don't depend on each other, so they run concurrently. Saving the
    /// same session again (its answers checked) updates the row and its checks.
    /// </summary>
    public async Task<Guid> SaveAsync(ListeningSession session, CancellationToken ct = default)
    {
        // Only scalar fields are copied here; Items and Overrides are not columns of this row and
        // are written to their own tables once the session Id is known.
        var row = new SupabaseListeningSessionRow
        {
            Id = session.Id,
            UserId = session.UserId,
            FamilyId = session.FamilyId,
            BookId = session.BookId,
            BookTitleSnapshot = session.BookTitleSnapshot,
            PageNumber = session.PageNumber,
            Language = session.Language,
            QuestionLanguage = session.QuestionLanguage,
            PassageText = session.PassageText,
            ReadingGrade = session.ReadingGrade,
            VoiceKind = session.VoiceKind,
            VoiceId = session.VoiceId,
            PlaysUsed = session.PlaysUsed,
            Scored = session.Scored,
            StartedAt = session.StartedAt,
            CompletedAt = session.CompletedAt,
        };

        // An upsert instead of an insert lets a second save of the same session reach the existing
        // row instead of failing as a new one.
        var response = await _supabase.From<SupabaseListeningSessionRow>()
            .Upsert(row, cancellationToken: ct);

        // The Id comes from the returned model, not from the input, because the children need the
        // stored row's key; an empty response throws before any child row is written.
        var created = response.Models.FirstOrDefault()
            ?? throw new InvalidOperationException("Supabase insert returned no rows.");

        var sessionId = created.Id;
        // Both helpers return at once for a null or empty list, so a session with no answers or no
        // overrides still saves.
        var inserts = new List<Task>
        {
            InsertItemsAsync(sessionId, session.Items, ct),
            InsertOverridesAsync(sessionId, session.Overrides, ct),
        };
        // If either child write fails, the exception surfaces here after the session row is
        // already stored, and the log line below is skipped.
        await Task.WhenAll(inserts);

        // The null-conditional counts cover a session whose Items or Overrides list is null; such
        // a session logs 0.
        _logger.LogInformation(
            "Listening session inserted: remote={Remote} items={Items} overrides={Overrides}",
            sessionId, session.Items?.Count ?? 0, session.Overrides?.Count ?? 0);
        return sessionId;
    }

    public async Task<ListeningSession?> GetAsync(Guid sessionId, CancellationToken ct = default)
    {
        // The code treats a null result from Single as not found and returns null before any child
        // query runs.
        var response = await _supabase.From<SupabaseListeningSessionRow>()
            .Where(x => x.Id == sessionId)
            .Single(cancellationToken: ct);

        if (response is null) return null;

        // The child queries run one after the other, each filtered on the session's Id as foreign
        // key.
        var checkResponse = await _supabase.From<SupabaseListeningCheckRow>()
            .Where(x => x.SessionId == sessionId)
            .Get(cancellationToken: ct);

        var overrideResponse = await _supabase.From<SupabaseListeningOverrideRow>()
            .Where(x => x.SessionId == sessionId)
            .Get(cancellationToken: ct);

        // Rows are sorted here instead of relying on server order.
        var items = checkResponse.Models
            .OrderBy(m => m.QuestionIndex)
            .Select(MapItem)
            .ToList();

        // This uses the same QuestionIndex ordering as the items, so both lists read in question
        // order.
        var overrides = overrideResponse.Models
            .OrderBy(m => m.QuestionIndex)
            .Select(MapOverride)
            .ToList();

        // The fetched children are handed in already mapped, so MapSession only copies columns.
        var session = MapSession(response, items, overrides);
        _logger.LogInformation(
            "Listening session fetched: remote={Remote} items={Items} overrides={Overrides}",
            sessionId, session.Items.Count, session.Overrides.Count);
        return session;
    }

    public async Task<IReadOnlyList<ListeningSession>> GetForUserAsync(
        Guid userId, int limit = 50, CancellationToken ct = default)
    {
        // Range is inclusive at both ends, so limit 50 requests rows 0 to 49 of the newest-first
        // list. Math.Max turns a limit of 0 or less into Range(0, 0), which still covers the first
        // row.
        var response = await _supabase.From<SupabaseListeningSessionRow>()
            .Where(x => x.UserId == userId)
            .Order(x => x.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Range(0, Math.Max(0, limit - 1))
            .Get(cancellationToken: ct);

        // History entries carry their checks and overrides, from which their rows score.
        var ids = response.Models.Select(r => r.Id).ToList();
        // One IN-style query fetches the checks for all listed sessions at once instead of one
        // query per session.
        var checks = (await _supabase.From<SupabaseListeningCheckRow>()
            .Where(x => ids.Contains(x.SessionId))
            .Get(cancellationToken: ct)).Models;
        // Same batching as the checks, this time for the overrides of every listed session.
        var overrides = (await _supabase.From<SupabaseListeningOverrideRow>()
            .Where(x => ids.Contains(x.SessionId))
            .Get(cancellationToken: ct)).Models;
        // Children are matched back to their parent by SessionId in memory. Sessions keep the
        // newest-first order of the first query.
        return response.Models
            .Select(r => MapSession(r,
                checks.Where(c => c.SessionId == r.Id).OrderBy(m => m.QuestionIndex).Select(MapItem).ToList(),
                overrides.Where(o => o.SessionId == r.Id).OrderBy(m => m.QuestionIndex).Select(MapOverride).ToList()))
            .ToList();
    }

    /// <summary>Replaces the session's overrides; an empty list clears them.</summary>
    public async Task SetOverridesAsync(Guid sessionId, IReadOnlyList<ListeningAnswerOverride> overrides,
        CancellationToken ct = default)
    {
        // The delete runs before the insert so that the stored set ends up exactly as passed. If
        // the insert then fails, the session is left with no overrides.
        await _supabase.From<SupabaseListeningOverrideRow>()
            .Where(x => x.SessionId == sessionId)
            .Delete(cancellationToken: ct);
        await InsertOverridesAsync(sessionId, overrides, ct);
    }

    /// <summary>The check and override rows go with the session (ON DELETE CASCADE).</summary>
    public async Task DeleteAsync(Guid sessionId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseListeningSessionRow>()
            .Where(x => x.Id == sessionId)
            .Delete(cancellationToken: ct);

    /// <summary>
    /// Writes one check row per item. Skill is stored as the lowercase enum name, which MapItem
    /// parses back case-insensitively; an unknown name reads back as the enum default.
    /// </summary>
    private async Task InsertItemsAsync(
        Guid sessionId,
        IReadOnlyList<ComprehensionItem>? items,
        CancellationToken ct)
    {
        if (items is null || items.Count == 0) return;

        var rows = items.Select((item, index) => new SupabaseListeningCheckRow
        {
            SessionId = sessionId,
            QuestionIndex = item.QuestionIndex,  // preserve source index, not array index
            Prompt = item.Prompt,
            Options = item.Options.ToList(),
            CorrectIndex = item.CorrectIndex,
            SelectedIndex = item.SelectedIndex,
            Skill = item.Skill.ToString().ToLowerInvariant(),
        }).ToList();

        await _supabase.From<SupabaseListeningCheckRow>()
            .Upsert(rows, cancellationToken: ct);
    }

    /// <summary>
    /// Each override row carries the current user's display name at write time. Target is not
    /// stored, which is why MapOverride rebuilds it as default.
    /// </summary>
    private async Task InsertOverridesAsync(
        Guid sessionId,
        IReadOnlyList<ListeningAnswerOverride>? overrides,
        CancellationToken ct)
    {
        if (overrides is null || overrides.Count == 0) return;

        var rows = overrides.Select(o => new SupabaseListeningOverrideRow
        {
            SessionId = sessionId,
            QuestionIndex = o.ItemOrdinal,
            CorrectedCorrect = o.MarkedCorrect,
            OverriddenByName = _auth.CurrentDisplayName,
            CreatedAt = o.CreatedAt,
        }).ToList();

        await _supabase.From<SupabaseListeningOverrideRow>()
            .Insert(rows, cancellationToken: ct);
    }

    /// <summary>
    /// Null Language, PassageText and VoiceKind columns become empty strings; other nullable
    /// columns pass through unchanged.
    /// </summary>
    private static ListeningSession MapSession(
        SupabaseListeningSessionRow row,
        IReadOnlyList<ComprehensionItem> items,
        IReadOnlyList<ListeningAnswerOverride> overrides) =>
        new()
        {
            Id = row.Id,
            UserId = row.UserId,
            FamilyId = row.FamilyId,
            BookId = row.BookId,
            BookTitleSnapshot = row.BookTitleSnapshot,
            PageNumber = row.PageNumber,
            Language = row.Language ?? string.Empty,
            QuestionLanguage = row.QuestionLanguage,
            PassageText = row.PassageText ?? string.Empty,
            ReadingGrade = row.ReadingGrade,
            VoiceKind = row.VoiceKind ?? string.Empty,
            VoiceId = row.VoiceId,
            PlaysUsed = row.PlaysUsed,
            Scored = row.Scored,
            StartedAt = row.StartedAt,
            CompletedAt = row.CompletedAt,
            Items = items,
            Overrides = overrides,
        };

    /// <summary>
    /// A missing prompt or options list falls back to an empty string or array.
    /// </summary>
    private static ComprehensionItem MapItem(SupabaseListeningCheckRow row) =>
        new()
        {
            QuestionIndex = row.QuestionIndex,
            Prompt = row.Prompt ?? string.Empty,
            Options = row.Options?.ToArray() ?? Array.Empty<string>(),
            CorrectIndex = row.CorrectIndex,
            SelectedIndex = row.SelectedIndex,
            Skill = Enum.TryParse<ComprehensionSkill>(row.Skill, ignoreCase: true, out var skill) ? skill : default,
        };

    /// <summary>
    /// The table keeps no annotation target, so Target reads as its default.
    /// </summary>
    private static ListeningAnswerOverride MapOverride(SupabaseListeningOverrideRow row) =>
        new(
            ItemOrdinal: row.QuestionIndex,
            MarkedCorrect: row.CorrectedCorrect,
            Target: default,
            CreatedAt: row.CreatedAt);
}
