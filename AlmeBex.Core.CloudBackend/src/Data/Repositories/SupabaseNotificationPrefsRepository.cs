/*
 * Reads and changes the signed-in user's muted notification categories, where the presence of a
 * row means that category is muted. GetMutedAsync collects the stored categories into a
 * case-insensitive set. SetMutedAsync needs a signed-in user: it inserts a row to mute and deletes
 * the matching rows to unmute.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed mute list of notification categories for the signed-in user.
/// </summary>
public sealed class SupabaseNotificationPrefsRepository : INotificationPrefsRepository
{
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseNotificationPrefsRepository> _logger;

    public SupabaseNotificationPrefsRepository(
        Supabase.Client supabase,
        IAuthService auth,
        ILogger<SupabaseNotificationPrefsRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }

    public async Task<IReadOnlySet<string>> GetMutedAsync(CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseNotificationPrefRow>()
            .Get(cancellationToken: ct);
        // The set ignores case, so a lookup of "chat" matches a stored "Chat", and duplicate rows
        // collapse into one entry.
        return response.Models.Select(r => r.Category).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task SetMutedAsync(string category, bool muted, CancellationToken ct = default)
    {
        // Both branches need the id: the insert stamps it onto the row, and the delete filters on
        // it.
        var userId = _auth.CurrentUserId
            ?? throw new InvalidOperationException("Cannot mutate prefs without an authenticated user.");

        if (muted)
        {
            var row = new SupabaseNotificationPrefRow
            {
                UserId = userId,
                Category = category,
            };
            await _supabase.From<SupabaseNotificationPrefRow>()
                .Insert(row, cancellationToken: ct);
        }
        else
        {
            // Deletes every row of this user for the category. Unmuting a category that has no row
            // removes nothing and does not throw.
            await _supabase.From<SupabaseNotificationPrefRow>()
                .Where(r => r.Category == category)
                .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId.ToString())
                .Delete(cancellationToken: ct);
        }
    }
}

/// <summary>One row in <c>public.notification_prefs</c>: a category the
/// user has muted. Mute-list semantics mean a row's
/// presence IS the mute signal — no boolean column needed.</summary>
[Table("notification_prefs")]
internal class SupabaseNotificationPrefRow : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of insert payloads, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("category")]
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Never sent on insert or update, so the stored value is whatever the database sets.
    /// </summary>
    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt { get; set; }
}
