/*
 * Reads and writes rows of the public.users table through the Supabase client, maps them to User
 * models, and raises Changed and FamilyRenamed events. The constructor hands a realtime
 * subscription for the table to the connection gate and attaches HandleRealtime to the same
 * channel name. From then on, each insert, update or delete becomes a User passed to Changed
 * listeners. The family name lives in the admin row's display_name and falls back to the families
 * row. SetNameAsync writes it, raises FamilyRenamed itself, then refreshes the auth session.
 */
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using ListenType = Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType;
using RealtimeTableBindings = Supabase.Realtime.RealtimeTableBindings;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-PostgREST-backed user repository. The single `public.users` table holds
/// both the per-user record AND the family's display name on its admin row
/// (<c>role = 'admin'</c>).
/// </summary>
public sealed class SupabaseUserRepository : IUserRepository
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseUserRepository> _logger;

    public SupabaseUserRepository(
        Client supabase, IAuthService auth,
        IRealtimeConnectionGate realtimeGate, ILogger<SupabaseUserRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
        // The channel is passed as a factory, so it is created when the gate runs it, not here.
        // The handler below binds to the channel by the name "users-events", so both names must
        // stay the same.
        realtimeGate.SubscribeInBackground("public.users", () => _supabase.Realtime.ChannelAsync(
            "users-events", RealtimeTableBindings.PostgresBinding("public", "users"),
            client: _supabase.Realtime, options: new() { IsPrivate = false }));

        // ListenType.All delivers inserts, updates and deletes on the public schema.
        // HandleRealtime sorts out the event kind itself.
        _supabase.Realtime.AddPostgresChangesHandler(
            ListenType.All, new(schema: "public"), HandleRealtime, "users-events");
    }

    public event EventHandler<RepositoryChangedEventArgs<AlmeBex.Core.CloudBackend.Models.User>>? Changed;

    private void HandleRealtime(Supabase.Realtime.Interfaces.IRealtimeChannel sender,
        Supabase.Realtime.PostgresChanges.PostgresChangesResponse change)
    {
        // Events without payload data are dropped and raise nothing.
        if (change.Payload?.Data is not { } data) return;
        try
        {
            // Both records are flattened to string dictionaries, so every column is handled as
            // text and a null value becomes a null string.
            var record = data.Record?.ToDictionary(f => f.Key, f => f.Value?.ToString()); var old = data.OldRecord?.ToDictionary(f => f.Key, f => f.Value?.ToString()); AlmeBex.Core.CloudBackend.Models.User? u = null;
            // The new record is used when it has a parsable id. Otherwise only the old record's id
            // is used, as on a delete, and the rest of that User is left at defaults.
            if (record?.TryGetValue("id", out var id) == true && Guid.TryParse(id, out var userId))
            {
                // An event counts as a rename only when it is an update of a row whose role is
                // "admin", the row has a display_name key, and its family_id parses as a Guid. A
                // null name is passed on as "".
                if (change.Event == Supabase.Realtime.Constants.EventType.Update &&
                    record.TryGetValue("role", out var r) && r == "admin" &&
                    record.TryGetValue("display_name", out var newName))
                {
                    if (record.TryGetValue("family_id", out var fidStr) && Guid.TryParse(fidStr, out var fid))
                        FamilyRenamed?.Invoke(this, newName ?? "");
                }
                // Missing or unparsable columns fall back: username to "", family_id to
                // Guid.Empty, and any role other than "admin" to Member. The timestamp is the
                // receive time, not the row's creation time.
                u = new(userId, record.TryGetValue("username", out var n) ? n : "",
                    record.TryGetValue("display_name", out var dn) ? dn : null,
                    record.TryGetValue("family_id", out var fidStr2) && Guid.TryParse(fidStr2, out var parsedFid) ? parsedFid : Guid.Empty,
                    record.TryGetValue("role", out var role) && role == "admin" ? AlmeBex.Core.CloudBackend.Models.UserRole.Admin : AlmeBex.Core.CloudBackend.Models.UserRole.Member,
                    DateTimeOffset.UtcNow);
            }
            else if (old?.TryGetValue("id", out var oid) == true && Guid.TryParse(oid, out var oldId))
                u = new AlmeBex.Core.CloudBackend.Models.User(oldId, "", null, Guid.Empty, UserRole.Member);
            // If no id could be read from either record, no Changed event is raised.
            if (u is not null) Changed?.Invoke(this, new(change.Event, u));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to process user realtime event"); }
    }

    // ── Family name: stored on the admin's public.users row ──

    public event EventHandler<string>? FamilyRenamed;

    /// <summary>
    /// Returns every row of the family with RemovedAt copied, so removed members are included.
    /// </summary>
    public async Task<IReadOnlyList<AlmeBex.Core.CloudBackend.Models.User>> GetByFamilyIdAsync(Guid familyId, CancellationToken ct)
    {
        var r = await _supabase.From<SupabasePublicUserRow>()
            .Filter("family_id", Supabase.Postgrest.Constants.Operator.Equals, familyId.ToString()).Get(ct);
        return r.Models.Select(m => new AlmeBex.Core.CloudBackend.Models.User(
            m.Id, m.Username, m.DisplayName, m.FamilyId,
            m.Role == AlmeBex.Core.CloudBackend.Models.UserRole.Admin ? AlmeBex.Core.CloudBackend.Models.UserRole.Admin : AlmeBex.Core.CloudBackend.Models.UserRole.Member,
            m.CreatedAt) { RemovedAt = m.RemovedAt }).ToList();
    }

    public async Task<IReadOnlyList<AlmeBex.Core.CloudBackend.Models.User>> GetAllAsync(CancellationToken ct = default)
    {
        // No filter is applied, so the result is whatever rows the server returns to this client.
        var r = await _supabase.From<SupabasePublicUserRow>().Get(ct);
        // This mapping copies AuthUserId and uses Guid.Empty when the row has none.
        return r.Models.Select(m => new AlmeBex.Core.CloudBackend.Models.User(
            m.Id, m.Username, m.DisplayName, m.FamilyId,
            m.Role == AlmeBex.Core.CloudBackend.Models.UserRole.Admin ? AlmeBex.Core.CloudBackend.Models.UserRole.Admin : AlmeBex.Core.CloudBackend.Models.UserRole.Member,
            m.CreatedAt) { AuthUserId = m.AuthUserId ?? Guid.Empty }).ToList();
    }

    /// <summary>
    /// Stores the role as the text "member". An id that matches no row updates nothing.
    /// </summary>
    public async Task DemoteAdminAsync(Guid userId, CancellationToken ct)
    {
        await _supabase.From<SupabasePublicUserRow>()
            .Where(u => u.Id == userId)
            .Set(u => u.Role, "member")
            .Set(u => u.UpdatedAt!, (DateTimeOffset?)DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// A null displayName is written as null into display_name.
    /// </summary>
    public async Task UpdateProfileAsync(Guid userId, string? displayName, CancellationToken ct)
    {
        await _supabase.From<SupabasePublicUserRow>()
            .Where(u => u.Id == userId)
            .Set(u => u.DisplayName!, displayName!)
            .Set(u => u.UpdatedAt!, (DateTimeOffset?)DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// With removed=true, removed_at and updated_at get the same instant. With false, removed_at is
    /// cleared to null.
    /// </summary>
    public async Task SetRemovedAsync(Guid userId, bool removed, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        await _supabase.From<SupabasePublicUserRow>()
            .Where(u => u.Id == userId)
            .Set(u => u.RemovedAt!, removed ? now : null)
            .Set(u => u.UpdatedAt!, (DateTimeOffset?)now)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// Needs a signed-in user, else it throws. It reads the caller's own row to find the family,
    /// then the family's admin row, then possibly the families row.
    /// </summary>
    public async Task<string?> GetNameAsync(CancellationToken ct)
    {
        var user = _auth.CurrentUser ?? throw new InvalidOperationException("No authenticated user.");
        var r = await _supabase.From<SupabasePublicUserRow>()
            .Where(u => u.Id == user.Id).Get(ct);
        var row = r.Models.FirstOrDefault();
        // The non-empty display_name on the admin row of the caller's family wins. An empty or
        // null one falls back to the name on the families row for the caller's family.
        var admin = (await _supabase.From<SupabasePublicUserRow>()
            .Filter("family_id", Supabase.Postgrest.Constants.Operator.Equals, row!.FamilyId.ToString())
            .Filter("role", Supabase.Postgrest.Constants.Operator.Equals, "admin").Get(ct)).Models.FirstOrDefault();
        // Example: an admin display_name of "Home" returns "Home". An empty or null one falls
        // through to the families row's Name, or null if there is no families row.
        return admin?.DisplayName?.Length > 0 ? admin.DisplayName : (await _supabase.From<SupabaseFamilyRow>()
            .Where(f => f.Id == row!.FamilyId).Get(ct)).Models.FirstOrDefault()?.Name;
    }

    public async Task SetNameAsync(string? name, CancellationToken ct)
    {
        var user = _auth.CurrentUser ?? throw new InvalidOperationException("No authenticated user.");
        // A non-admin caller is rejected before any write happens.
        if (user.Role is not UserRole.Admin) throw new InvalidOperationException("Only the family admin can set the name.");
        // A null or whitespace-only name becomes null. Any other name is trimmed, so " Home "
        // becomes "Home".
        var displayName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // Writes to the caller's own row, which is the admin row that GetNameAsync reads back.
        await _supabase.From<SupabasePublicUserRow>()
            .Where(u => u.Id == user.Id)
            .Set(u => u.DisplayName!, displayName!)
            .Set(u => u.UpdatedAt!, (DateTimeOffset?)DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        // Fire FamilyRenamed directly so AccountStore doesn't need a second
        // realtime event round-trip to update its snapshot.
        FamilyRenamed?.Invoke(this, displayName ?? "");
        // Also refresh auth so CurrentUsername / FamilyName reflect immediately.
        try { await _auth.RefreshSessionAsync(ct); } catch { }
    }
}
