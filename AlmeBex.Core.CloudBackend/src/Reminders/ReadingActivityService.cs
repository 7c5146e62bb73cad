/*
 * Records that a reader did an activity of a given kind on the device's local date, sending it
 * through a backend RPC or, when that can't happen, queuing it in the local mirror for later sync.
 * RecordAsync checks sign-in and an in-memory per-day mark first, then sends or enqueues.
 * DrainAsync later replays the queued entries of this entity type and deletes each one once it has
 * been sent. Both paths share SendAsync and the same JSON payload shape.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Data.Sync;

namespace AlmeBex.Core.CloudBackend.Reminders;

/// <summary>
/// Acts both as the reading-activity service and as an offline outbox, so one instance records
/// activity and also serves the queue for later sync.
/// </summary>
public sealed class ReadingActivityService : IReadingActivityService, IOfflineOutbox
{
    private const string EntityType = "ReadingActivity";
    /// <summary>
    /// A failed replay keeps the entry only while its incremented attempt count stays below 8. The
    /// count runs on from the value stored on the entry.
    /// </summary>
    private const int MaxAttempts  = 8;

    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILocalMirror _mirror;
    private readonly IConnectivity _conn;
    private readonly ILogger<ReadingActivityService> _logger;

    public ReadingActivityService(
        Supabase.Client supabase,
        IAuthService auth,
        ILocalMirror mirror,
        IConnectivity conn,
        ILogger<ReadingActivityService> logger)
    {
        _supabase = supabase;
        _auth     = auth;
        _mirror   = mirror;
        _conn     = conn;
        _logger   = logger;
    }

    /// <summary>The activities already sent this run, by kind and local date; one a day is enough.</summary>
    private readonly ConcurrentDictionary<string, byte> _recorded = new();

    /// <summary>Records today's activity of <paramref name="kind"/>; offline, it waits in the outbox.</summary>
    public async Task RecordAsync(string kind, CancellationToken ct = default)
    {
        if (!_auth.IsAuthenticated) return;
        // The date comes from local time, so the day is the device's calendar day.
        var payload = new ActivityPayload(kind, DateTime.Now.ToString("yyyy-MM-dd"));
        // The key is kind and date, so a repeat of the same kind that day returns without sending
        // or queuing. The mark is set before sending, so a failed send still counts as recorded
        // and relies on its queued copy.
        if (!_recorded.TryAdd($"{payload.Kind}|{payload.LocalDate}", 0)) return;
        if (_conn.IsOnline)
        {
            try
            {
                await SendAsync(payload, ct);
                return;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation is rethrown instead of being queued.
                _logger.LogWarning(e, "Reading activity could not be sent; queued");
            }
        }
        // Reached when offline or after a failed send. A fresh EntityId makes each queued record
        // its own entry.
        await _mirror.EnqueueAsync(new SyncQueueEntry
        {
            Id = Guid.NewGuid(),
            EntityType = EntityType,
            EntityId = Guid.NewGuid(),
            Operation = "record",
            PayloadJson = JsonSerializer.Serialize(payload),
            CreatedAt = DateTimeOffset.UtcNow,
        }, ct);
    }

    public async Task<int> DrainAsync(CancellationToken ct = default)
    {
        // Returns 0 and leaves the queue untouched when offline or signed out.
        if (!_conn.IsOnline || !_auth.IsAuthenticated) return 0;
        var sent = 0;
        foreach (var entry in await _mirror.GetQueueAsync(EntityType, ct))
        {
            try
            {
                await SendAsync(JsonSerializer.Deserialize<ActivityPayload>(entry.PayloadJson)!, ct);
                // Deletion follows only a successful send, so a failure leaves the entry queued.
                await _mirror.DeleteQueueEntryAsync(entry.Id, ct);
                sent++;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                entry.AttemptCount++;
                entry.LastError = e.Message;
                entry.LastAttemptAt = DateTimeOffset.UtcNow;
                if (entry.AttemptCount < MaxAttempts) await _mirror.UpdateQueueEntryAsync(entry, ct);
                else
                {
                    _logger.LogWarning(e, "Dropping reading activity after {Attempts} attempts", entry.AttemptCount);
                    await _mirror.DeleteQueueEntryAsync(entry.Id, ct);
                }
            }
        }
        // Dropped entries are not counted; only those sent and removed are.
        return sent;
    }

    /// <summary>
    /// WaitAsync lets the token end the wait; it does not itself cancel the RPC.
    /// </summary>
    private Task SendAsync(ActivityPayload payload, CancellationToken ct) =>
        _supabase.Rpc("record_reading_activity", new Dictionary<string, object?>
        {
            ["p_kind"] = payload.Kind,
            ["p_local_date"] = payload.LocalDate,
        }).WaitAsync(ct);

    /// <summary>
    /// LocalDate is a string rather than a timestamp, so the payload carries a calendar date with
    /// no offset attached.
    /// </summary>
    private sealed record ActivityPayload(string Kind, string LocalDate);
}
