using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Connectivity;
namespace AlmeBex.Core.CloudBackend.Data.Repositories;
public sealed partial class RecallCheckOutbox : IOfflineOutbox
{
    /// <summary>
    /// Only entries of this entity type are claimed. MaxAttempts bounds both the claim and the
    /// retry decision below.
    /// </summary>
    public const string EntityType = "RecallCheckRun";
    public const int MaxAttempts = 8;
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    private readonly ILocalMirror _mirror;
    private readonly IConnectivity _conn;
    private readonly Func<Guid?> _currentUserId;
    private readonly Func<RecallCheckRun, CancellationToken, Task> _post;
    private readonly ILogger _logger;
    private readonly Func<DateTimeOffset> _now;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RecallCheckOutbox(ILocalMirror mirror, IConnectivity conn, Func<Guid?> currentUserId, Func<RecallCheckRun, CancellationToken, Task> post, ILogger logger, Func<DateTimeOffset>? now = null)
    {
        _mirror = mirror;
        _conn = conn;
        _currentUserId = currentUserId;
        _post = post;
        _logger = logger;
        // DateTimeOffset subtraction compares instants, so the local-time default still ages
        // entries correctly; the claim uses the UTC form.
        _now = now ?? (static () => DateTimeOffset.Now);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<int> RunClaimedEntriesAsync(IReadOnlyList<SyncQueueEntry> entries, CancellationToken ct)
    {
        int flushed = 0;
        foreach (SyncQueueEntry e in entries)
        {
            ct.ThrowIfCancellationRequested();
            // Unparseable ids and entries older than 24 h are skipped without touching the queue
            // row. An entry queued 25 h ago is passed over.
            if (!Guid.TryParse(e.EntityId, out Guid id) || _now() - e.QueuedAt > MaxAge) continue;
            Guid? uid = _currentUserId();
            // Without a signed-in user the claim is released and the batch stops; later entries in
            // it are left as they are.
            if (null == uid) { await _mirror.ReleaseSyncQueueClaimAsync(e.Operation, e.EntityType, e.EntityId, e.QueuedAt, "pending_sign_in", ct).ConfigureAwait(false); return flushed; }
            RecallCheckRun? run = await _mirror.GetRecallCheckRunAsync(id, ct).ConfigureAwait(false);
            // A run that is gone, or whose family differs from the current user id, is dropped
            // from the queue and never posted.
            if (null == run || run.FamilyId != uid.Value) { await _mirror.RemoveSyncQueueAsync(e.Operation, e.EntityType, e.EntityId, e.QueuedAt, ct).ConfigureAwait(false); continue; }
            // The queue row is removed only after a successful post. Cancellation releases the
            // claim and rethrows. A retryable failure is recorded while one more attempt stays
            // under the limit (Attempts 6 gives 7 < 8); at Attempts 7, or on any other failure,
            // the entry is dropped.
            try { await _post(run, ct).ConfigureAwait(false); await _mirror.RemoveSyncQueueAsync(e.Operation, e.EntityType, e.EntityId, e.QueuedAt, ct).ConfigureAwait(false); flushed++; }
            catch (OperationCanceledException) { await _mirror.ReleaseSyncQueueClaimAsync(e.Operation, e.EntityType, e.EntityId, e.QueuedAt, "cancelled", ct).ConfigureAwait(false); throw; }
            catch (Exception ex) when (OutboundWriteRetryPolicy.IsRetryable(ex) && e.Attempts + 1 < MaxAttempts) { await _mirror.RecordOutboundFailureAsync(e.Operation, e.EntityType, e.EntityId, e.QueuedAt, OutboundWriteRetryPolicy.ReasonFor(ex), OutboundWriteRetryPolicy.ErrorCodeFor(ex), ct).ConfigureAwait(false); }
            catch { await _mirror.RemoveSyncQueueAsync(e.Operation, e.EntityType, e.EntityId, e.QueuedAt, ct).ConfigureAwait(false); }
        }
        return flushed;
    }

    /// <summary>
    /// When offline, nothing is claimed and the result is 0; otherwise it is the number of runs
    /// posted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Task<int> DrainAsync(CancellationToken ct = default) => RunSerializedAsync(async (mirror, token) => await mirror.ProtectedOperationAsync("SyncOutbox", async inner => { if (!_conn.IsOnline) return 0; IReadOnlyList<SyncQueueEntry> claimed = await _mirror.ClaimSyncQueueAsync("SyncOutbox", EntityType, null, MaxAttempts, _now().ToUniversalTime().UtcDateTime, inner).ConfigureAwait(false); return 0 == claimed.Count ? 0 : await RunClaimedEntriesAsync(claimed, inner).ConfigureAwait(false); }, token).ConfigureAwait(false), ct);
}
