using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed notifications. Owns the PostgREST list/mark queries and the
/// per-user realtime subscription that surfaces inserted rows to subscribers.
/// Network-only — there is no SQLite mirror table.
/// </summary>
public sealed class SupabaseNotificationRepository : INotificationRepository
{
    /// <summary>
    /// Caps each list fetch. It is also the ceiling of GetUnreadCountAsync: 250 unread rows report
    /// as 200.
    /// </summary>
    private const int FetchLimit = 200;

    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseNotificationRepository> _logger;

    public SupabaseNotificationRepository(
        Supabase.Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseNotificationRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Notification>> GetForCurrentUserAsync(bool unreadOnly = false, CancellationToken ct = default)
    {
        IPostgrestTable<SupabaseNotificationRow> query = _supabase.From<SupabaseNotificationRow>();
        // An IS null filter on read_at keeps only unread rows; without it, read and unread rows
        // come back together.
        if (unreadOnly) query = query.Filter("read_at", Supabase.Postgrest.Constants.Operator.Is, "null");

        // Ordering comes before the limit, so the cap keeps the newest 200 rows.
        var response = await query
            .Order(x => x.CreatedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(FetchLimit)
            .Get(cancellationToken: ct);
        return response.Models.Select(r => r.ToDomain()).ToList();
    }

    public async Task<int> GetUnreadCountAsync(CancellationToken ct = default)
    {
        // Client-side counting via the unread list; the count caps at
        // FetchLimit.
        var rows = await GetForCurrentUserAsync(unreadOnly: true, ct);
        return rows.Count;
    }

    public async Task MarkReadAsync(Guid notificationId, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Unlike MarkOpenedAsync, there is no null check, so marking a row that is already read
        // moves its ReadAt to now.
        await _supabase.From<SupabaseNotificationRow>()
            .Where(x => x.Id == notificationId)
            .Set(x => x.ReadAt!, now)
            .Update(cancellationToken: ct);
    }

    public async Task MarkAllReadAsync(CancellationToken ct = default)
    {
        // Signed out means no-op rather than an exception, unlike SetMutedAsync in the prefs
        // repository.
        if (_auth.CurrentUserId is not Guid userId) return;
        // Only this user's unread rows are touched, so earlier read times stay as they were.
        await _supabase.From<SupabaseNotificationRow>()
            .Where(x => x.UserId == userId && x.ReadAt == null)
            .Set(x => x.ReadAt!, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>Stamps opened_at once; a row already opened keeps its first time.</summary>
    public async Task MarkOpenedAsync(Guid notificationId, CancellationToken ct = default)
    {
        await _supabase.From<SupabaseNotificationRow>()
            .Where(x => x.Id == notificationId && x.OpenedAt == null)
            .Set(x => x.OpenedAt!, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    public async Task DeleteAsync(Guid notificationId, CancellationToken ct)
    {
        await _supabase.From<SupabaseNotificationRow>()
            .Where(x => x.Id == notificationId)
            .Delete(cancellationToken: ct);
    }

    /// <summary>
    /// A null value means no handlers are attached; the accessors use that to decide when to open
    /// and close the channel.
    /// </summary>
    private EventHandler<Notification>? _changed;
    /// <summary>
    /// Set inside SubscribeIfNeededAsync before Subscribe is awaited, so the remove accessor can
    /// release the channel even while the subscription is in flight.
    /// </summary>
    private RealtimeChannel? _channel;
    public event EventHandler<Notification>? Changed
    {
        add
        {
            // Only the add that finds no handlers starts a subscription, and it does so without
            // awaiting, so any failure in it goes unobserved here.
            if (_changed is null) _ = SubscribeIfNeededAsync();
            _changed += value;
        }
        remove
        {
            _changed -= value;
            // The last handler leaving releases the channel so a later add starts fresh.
            if (_changed is null && _channel is not null)
            {
                // The handler is detached before the channel is removed from the realtime client;
                // _channel is then cleared so the next first add builds a new channel.
                _channel.RemovePostgresChangeHandler(
                    PostgresChangesOptions.ListenType.Inserts,
                    OnRealtimeInsert);
                _supabase.Realtime.Remove(_channel);
                _channel = null;
            }
        }
    }

    private async Task SubscribeIfNeededAsync()
    {
        // The user id is read once, so the channel filter stays bound to whoever was signed in at
        // subscribe time.
        var userId = _auth.CurrentUserId;
        if (userId is null)
        {
            _logger.LogDebug("SubscribeIfNeededAsync skipped: not signed in");
            return;
        }

        var channel = _supabase.Realtime.Channel("notifications");
        _channel = channel;
        // The user_id=eq.<id> filter makes the server push only inserts of this user's rows.
        channel.Register(new PostgresChangesOptions(
            "public",
            "notifications",
            PostgresChangesOptions.ListenType.Inserts,
            $"user_id=eq.{userId}"));
        // The registration and the handler are both in place before Subscribe is awaited.
        channel.AddPostgresChangeHandler(
            PostgresChangesOptions.ListenType.Inserts,
            OnRealtimeInsert);
        await channel.Subscribe();

        _logger.LogInformation(
            "subscribed to notifications for user {UserId}", userId);
    }

    private void OnRealtimeInsert(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        try
        {
            // A change that yields no model is ignored.
            var row = change.Model<SupabaseNotificationRow>();
            if (row is null) return;
            // The copy of _changed read here is invoked with the mapped domain object; a throwing
            // handler lands in the catch below.
            _changed?.Invoke(this, row.ToDomain());
        }
        catch (Exception ex)
        {
            // Exceptions must not escape the realtime handler.
            _logger.LogError(ex, "notifications realtime handler threw");
        }
    }
}

/// <summary>
/// One row in <c>public.notifications</c>. Internal — UI consumes the domain
/// type via <c>ToDomain</c>.
///
/// <para>The payload is mapped through the raw-JSON converter to keep the
/// jsonb content faithful.</para>
/// </summary>
[Table("notifications")]
internal class SupabaseNotificationRow : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of insert payloads, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("type")]
    public string Type { get; set; } = string.Empty;

    [Column("payload", ignoreOnInsert: false),
     System.Text.Json.Serialization.JsonConverter(typeof(AlmeBex.Core.CloudBackend.Models.RawJsonStringConverter))]
    public string Payload { get; set; } = "{}";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("read_at")]
    public DateTimeOffset? ReadAt { get; set; }

    [Column("delivered_push_at")]
    public DateTimeOffset? DeliveredPushAt { get; set; }

    [Column("opened_at")]
    public DateTimeOffset? OpenedAt { get; set; }

    /// <summary>
    /// Copies every column except OpenedAt; the payload travels as its raw JSON string in
    /// PayloadJson.
    /// </summary>
    public Notification ToDomain() => new()
    {
        Id = Id,
        UserId = UserId,
        Type = Type,
        PayloadJson = Payload,
        CreatedAt = CreatedAt,
        ReadAt = ReadAt,
        DeliveredPushAt = DeliveredPushAt,
    };
}
