using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Offline;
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
    /// <summary>One drain at a time, so two passes never post the same queued run.</summary>
    private readonly SemaphoreSlim _drainGate = new(1, 1);

    /// <summary>Posts queued runs to <c>recall_check_runs</c> as the signed-in user.</summary>
    public RecallCheckOutbox(Supabase.Client supabase, IAuthService auth, ILocalMirror mirror, IConnectivity conn, ILogger logger)
        : this(mirror, conn, () => auth.CurrentUserId,
            async (run, ct) => await supabase.Postgrest.Table<SupabaseRecallCheckRunRow>()
                .Insert(SupabaseRecallCheckRunRow.FromCloudModel(run), cancellationToken: ct).ConfigureAwait(false),
            logger)
    {
    }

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
            // Entries older than 24 h are skipped without touching the queue row. An entry queued
            // 25 h ago is passed over.
            if (_now() - e.CreatedAt > MaxAge) continue;
            Guid? uid = _currentUserId();
            // Without a signed-in user the batch stops; this entry and later ones stay queued.
            if (null == uid) return flushed;
            RecallCheckRun? run = RecallCheckRunJson.Deserialize(e.PayloadJson);
            // A run that can't be read back, or that was stamped for another user, is dropped
            // from the queue and never posted. Runs queued without a user (Guid.Empty) go out
            // under the current session.
            if (null == run || (run.UserId != Guid.Empty && run.UserId != uid.Value)) { await _mirror.DeleteQueueEntryAsync(e.Id, ct).ConfigureAwait(false); continue; }
            // The queue row is removed only after a successful post. Cancellation rethrows and
            // leaves the row. A retryable failure is recorded while one more attempt stays under
            // the limit (AttemptCount 6 gives 7 < 8); at AttemptCount 7, or on any other failure,
            // the entry is dropped.
            try { await _post(run, ct).ConfigureAwait(false); await _mirror.DeleteQueueEntryAsync(e.Id, ct).ConfigureAwait(false); flushed++; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (OutboundWriteRetryPolicy.IsRetryable(ex) && e.AttemptCount + 1 < MaxAttempts) { e.AttemptCount++; e.LastAttemptAt = _now(); e.LastError = $"{OutboundWriteRetryPolicy.ReasonFor(ex)} {OutboundWriteRetryPolicy.ErrorCodeFor(ex)}".TrimEnd(); await _mirror.UpdateQueueEntryAsync(e, ct).ConfigureAwait(false); }
            catch { await _mirror.DeleteQueueEntryAsync(e.Id, ct).ConfigureAwait(false); }
        }
        return flushed;
    }

    /// <summary>
    /// When offline, nothing is claimed and the result is 0; otherwise it is the number of runs
    /// posted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<int> DrainAsync(CancellationToken ct = default)
    {
        if (!_conn.IsOnline) return 0;
        await _drainGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IReadOnlyList<SyncQueueEntry> claimed = (await _mirror.GetQueueAsync(EntityType, ct).ConfigureAwait(false)).Where(e => e.AttemptCount < MaxAttempts).ToList();
            return 0 == claimed.Count ? 0 : await RunClaimedEntriesAsync(claimed, ct).ConfigureAwait(false);
        }
        finally
        {
            _drainGate.Release();
        }
    }

    /// <summary>
    /// Writes live when online; when offline, or when the live write fails in a way worth
    /// retrying, queues <paramref name="local"/> for <see cref="DrainAsync"/>. Other failures
    /// reach the caller.
    /// </summary>
    public async Task EnqueueAsync(OfflineOperation operation, OfflineMethod method, string target, Guid objectId,
        string local, Func<string, CancellationToken, Task<string>> tryLive, CancellationToken ct = default)
    {
        if (_conn.IsOnline)
        {
            try { await tryLive(local, ct).ConfigureAwait(false); return; }
            catch (Exception ex) when (OutboundWriteRetryPolicy.IsRetryable(ex))
            {
                _logger.LogWarning(ex, "{Method} on {Target} failed; queued for the next sync", method, target);
            }
        }
        await _mirror.EnqueueAsync(new SyncQueueEntry
        {
            Id = Guid.NewGuid(), EntityType = EntityType, EntityId = objectId,
            Operation = operation.ToString(), PayloadJson = local, CreatedAt = _now(),
        }, ct).ConfigureAwait(false);
    }
}
