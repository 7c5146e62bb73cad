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
    private readonly Supabase.Client _supabase;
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
    /// The session row goes in first because its returned Id is the foreign key for the check and
    /// override rows. Those two child inserts don't depend on each other, so they run concurrently.
    /// </summary>
    public async Task<Guid> InsertAsync(ListeningSession session, CancellationToken ct)
    {
        var row = new SupabaseListeningSessionRow
        {
            UserId = session.UserId,
            BookId = session.BookId,
            ClipSlug = session.ClipSlug,
            ClipTitle = session.ClipTitle,
            Level = session.Level,
            SpeakerCount = session.SpeakerCount,
            TotalQuestions = session.TotalQuestions,
            Score = session.Score,
            TopicTags = session.TopicTags,
            DroppedTarget = AnnotationTargetConverter.ToDbValue(session.DroppedTarget),
            DurationMs = session.DurationMs,
            StartedAt = session.StartedAt,
            Source = session.Source,
            ClientId = session.ClientId,
            UpdatedAt = DateTimeOffset.UtcNow,
            ItemCount = session.Items?.Count,
        };

        var response = await _supabase.From<SupabaseListeningSessionRow>()
            .Insert(row, cancellationToken: ct);

        // This throws when the insert returns no rows, because there would be no session Id to
        // attach children to.
        var created = response.Models.FirstOrDefault()
            ?? throw new InvalidOperationException("Supabase insert returned no rows.");

        // The Id is read back from the stored row, never taken from the incoming session.
        var sessionId = created.Id;
        var inserts = new List<Task>
        {
            InsertItemsAsync(sessionId, session.Items, ct),
            InsertOverridesAsync(sessionId, session.Overrides, ct),
        };
        await Task.WhenAll(inserts);

        _logger.LogInformation(
            "Listening session inserted: remote={Remote} items={Items} overrides={Overrides}",
            sessionId, session.Items?.Count ?? 0, session.Overrides?.Count ?? 0);
        return sessionId;
    }

    public async Task<ListeningSession?> GetAsync(Guid sessionId, CancellationToken ct)
    {
        var response = await _supabase.From<SupabaseListeningSessionRow>()
            .Where(x => x.Id == sessionId)
            .Single(cancellationToken: ct);

        // A missing session returns null before either child table is queried.
        if (response is null) return null;

        var checkResponse = await _supabase.From<SupabaseListeningCheckRow>()
            .Where(x => x.SessionId == sessionId)
            .Get(cancellationToken: ct);

        var overrideResponse = await _supabase.From<SupabaseListeningOverrideRow>()
            .Where(x => x.SessionId == sessionId)
            .Get(cancellationToken: ct);

        // Rows are sorted here instead of relying on server order. A null Ordinal sorts as 0 and
        // also maps to 0, so it lands among the first items.
        var items = checkResponse.Models
            .OrderBy(m => m.Ordinal ?? 0)
            .Select(MapItem)
            .ToList();

        var overrides = overrideResponse.Models
            .OrderBy(m => m.ItemOrdinal ?? 0)
            .Select(MapOverride)
            .ToList();

        var session = MapSession(response, items, overrides);
        _logger.LogInformation(
            "Listening session fetched: remote={Remote} items={Items} overrides={Overrides}",
            sessionId, session.Items.Count, session.Overrides.Count);
        return session;
    }

    public async Task<IReadOnlyList<ListeningSession>> GetHistoryAsync(
        Guid userId, int limit, CancellationToken ct)
    {
        // PostgREST ranges include both ends, so limit 20 asks for rows 0 through 19. Zero or a
        // negative limit is clamped to Range(0, 0), which still covers one row.
        var response = await _supabase.From<SupabaseListeningSessionRow>()
            .Where(x => x.UserId == userId)
            .Range(0, Math.Max(0, limit - 1))
            .Get(cancellationToken: ct);

        // History entries carry empty Items and Overrides. Only GetAsync loads the child rows.
        return response.Models
            .Select(r => MapSession(r, Array.Empty<ComprehensionItem>(), Array.Empty<ListeningAnswerOverride>()))
            .ToList();
    }

    private async Task InsertItemsAsync(
        Guid sessionId,
        IReadOnlyList<ComprehensionItem>? items,
        CancellationToken ct)
    {
        if (items is null || items.Count == 0) return;

        var rows = items.Select((item, index) => new SupabaseListeningCheckRow
        {
            SessionId = sessionId,
            Ordinal = item.Ordinal,  // preserve source ordinal, not array index
            Stem = item.Stem,
            Options = item.Options,
            CorrectIndex = item.CorrectIndex,
            OriginBlockIndex = item.OriginBlockIndex,
            ClipStartMs = item.ClipStartMs,
            ClipEndMs = item.ClipEndMs,
            Explanation = item.Explanation,
        }).ToList();

        await _supabase.From<SupabaseListeningCheckRow>()
            .Insert(rows, cancellationToken: ct);
    }

    private async Task InsertOverridesAsync(
        Guid sessionId,
        IReadOnlyList<ListeningAnswerOverride>? overrides,
        CancellationToken ct)
    {
        if (overrides is null || overrides.Count == 0) return;

        var rows = overrides.Select(o => new SupabaseListeningOverrideRow
        {
            SessionId = sessionId,
            ItemOrdinal = o.ItemOrdinal,
            MarkedCorrect = o.MarkedCorrect,
            Target = AnnotationTargetConverter.ToDbValue(o.Target),
            CreatedAt = o.CreatedAt,
        }).ToList();

        await _supabase.From<SupabaseListeningOverrideRow>()
            .Insert(rows, cancellationToken: ct);
    }

    /// <summary>
    /// TopicTags is copied to a fresh array. DroppedTarget passes through its JSON text form before
    /// conversion.
    /// </summary>
    private static ListeningSession MapSession(
        SupabaseListeningSessionRow row,
        IReadOnlyList<ComprehensionItem> items,
        IReadOnlyList<ListeningAnswerOverride> overrides) =>
        new(
            Id: row.Id,
            BookId: row.BookId,
            ClipSlug: row.ClipSlug,
            ClipTitle: row.ClipTitle,
            Level: row.Level,
            SpeakerCount: row.SpeakerCount,
            TotalQuestions: row.TotalQuestions,
            Score: row.Score,
            TopicTags: row.TopicTags?.ToArray(),
            DroppedTarget: AnnotationTargetConverter.FromDbValue(row.DroppedTarget?.ToJsonString()),
            DurationMs: row.DurationMs,
            UserId: row.UserId,
            StartedAt: row.StartedAt,
            Source: row.Source,
            ClientId: row.ClientId,
            Items: items,
            Overrides: overrides);

    /// <summary>
    /// Required fields fall back to 0, an empty string or an empty options array. The optional
    /// block index, clip bounds and explanation stay null.
    /// </summary>
    private static ComprehensionItem MapItem(SupabaseListeningCheckRow row) =>
        new(
            Ordinal: row.Ordinal ?? 0,
            Stem: row.Stem ?? string.Empty,
            Options: row.Options?.ToArray() ?? Array.Empty<string>(),
            CorrectIndex: row.CorrectIndex ?? 0,
            OriginBlockIndex: row.OriginBlockIndex,
            ClipStartMs: row.ClipStartMs,
            ClipEndMs: row.ClipEndMs,
            Explanation: row.Explanation);

    /// <summary>
    /// A null CreatedAt becomes the fetch time, so the value can differ between reads of the same
    /// row. An unreadable Target becomes its default.
    /// </summary>
    private static ListeningAnswerOverride MapOverride(SupabaseListeningOverrideRow row) =>
        new(
            ItemOrdinal: row.ItemOrdinal ?? 0,
            MarkedCorrect: row.MarkedCorrect ?? false,
            Target: AnnotationTargetConverter.FromDbValue(row.Target?.ToJsonString()) ?? default,
            CreatedAt: row.CreatedAt ?? DateTimeOffset.UtcNow);
}
