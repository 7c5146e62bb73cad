/*
 * Reads and awards per-user badges kept in the Postgres badges table through the Supabase client.
 * Rows of SupabaseBadgeRow are mapped to Badge models. TryAwardAsync calls ExistsAsync first and
 * inserts only when no matching row is found, and it treats a unique-key violation on insert as a
 * lost race. A badge is keyed by user, badge type and session, where a null session means the
 * badge counts once across all sessions.
 */
using Microsoft.Extensions.Logging;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed class SupabaseBadgeRepository : IBadgeRepository
{
    private readonly Supabase.Client _supabase;
    private readonly ILogger<SupabaseBadgeRepository> _logger;

    public SupabaseBadgeRepository(Supabase.Client supabase, ILogger<SupabaseBadgeRepository> logger)
    {
        _supabase = supabase;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Badge>> GetForUserAsync(Guid userId, CancellationToken ct = default)
    {
        // Rows come back oldest first, so the list is in the order the badges were earned; a user
        // with no badges gets an empty list.
        var response = await _supabase.From<SupabaseBadgeRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId)
            .Order(x => x.EarnedAt, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get(ct);

        return response.Models.Select(r => new Badge
        {
            Id = r.Id,
            UserId = r.UserId,
            BadgeType = r.BadgeType,
            EarnedAt = r.EarnedAt,
            SessionId = r.SessionId
        }).ToList();
    }

    public async Task<bool> ExistsAsync(Guid userId, string badgeType, Guid? sessionId, CancellationToken ct = default)
    {
        var query = _supabase.From<SupabaseBadgeRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId)
            .Filter("badge_type", Supabase.Postgrest.Constants.Operator.Equals, badgeType);

        // session_id NULL semantics: "earned once, ever" vs per-session.
        query = sessionId is null
            ? query.Filter("session_id", Supabase.Postgrest.Constants.Operator.Is, (string?)null)
            : query.Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId.Value);

        // A single row is enough to answer the question, so at most one is fetched.
        var response = await query.Limit(1).Get(ct);
        return response.Models.Count > 0;
    }

    public async Task<bool> TryAwardAsync(Guid userId, string badgeType, Guid? sessionId, CancellationToken ct = default)
    {
        // The check and the insert are separate requests, so another client can insert the same
        // badge in between; the catch below covers that case.
        if (await ExistsAsync(userId, badgeType, sessionId, ct)) return false;
        var row = new SupabaseBadgeRow { UserId = userId, BadgeType = badgeType, SessionId = sessionId, EarnedAt = DateTimeOffset.UtcNow };
        try
        {
            // PostgreSQL SQLSTATE 23505 is a unique violation; it is caught and returned as false,
            // the same answer as when ExistsAsync finds the row.
            await _supabase.From<SupabaseBadgeRow>().Insert(row, cancellationToken: ct);
        }
        catch (Supabase.Postgrest.Exceptions.PostgrestException ex) when (ex.Code == "23505")
        {
            // Awarded meanwhile by another device.
            return false;
        }
        _logger.LogInformation("Awarded badge {BadgeType} to {UserId}", badgeType, userId);
        return true;
    }
}

/// <summary>
/// The false flag on the key leaves Id out of inserts, so the database supplies it.
/// </summary>
[Table("badges")]
internal class SupabaseBadgeRow : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("badge_type")]
    public string BadgeType { get; set; } = null!;

    [Column("earned_at")]
    public DateTimeOffset EarnedAt { get; set; }

    [Column("session_id")]
    public Guid? SessionId { get; set; }
}
