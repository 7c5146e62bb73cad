/*
 * Keeps a local mirror in step with the cloud. Each pass first pushes every offline outbox, then
 * replaces the family's books and their pages in the mirror and brings in recent reading sessions.
 * Passes start from a timer every five minutes (the first one right after Start), whenever
 * connectivity comes back online, and from SyncNowAsync. A semaphore lets only one pass run, and a
 * pass that finds one running simply returns. Status changes are raised as events, guarded by a
 * lock, and Dispose stops the timer and cancels the token that background passes run under.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Sync;

/// <summary>
/// ISyncEngine — foreground periodic pull plus connectivity changes.
/// Pull fetches remote books, pages and reading sessions and upserts
/// them into the local mirror. Push drains each offline outbox.
/// </summary>
public sealed partial class SyncEngine : ISyncEngine, IDisposable, IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Sessions older than this window before a pass are neither fetched nor kept in the mirror.
    /// </summary>
    private static readonly TimeSpan SessionWindow = TimeSpan.FromDays(30);
    /// <summary>
    /// Outbox drain budgets: 30 seconds for timer and reconnect passes, two minutes for
    /// SyncNowAsync.
    /// </summary>
    private static readonly TimeSpan TimerCallbackDrainTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SyncDrainTimeout = TimeSpan.FromMinutes(2);

    private readonly IConnectivity _conn;
    private readonly ILocalMirror _mirror;
    private readonly IAuthService _auth;
    private readonly SupabaseBookRepository _books;
    private readonly SupabasePageRepository _pages;
    private readonly SupabaseSessionRepository _sessions;
    private readonly IEnumerable<IOfflineOutbox> _outboxes;
    private readonly ILogger<SyncEngine> _logger;
    /// <summary>
    /// Single slot: at most one pass runs, and the others try with a zero timeout and give up at
    /// once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _started, _disposed and the Status transitions.
    /// </summary>
    private readonly object _stateLock = new();

    private bool _started;

    private Timer? _timer;
    /// <summary>
    /// Token for timer and reconnect passes; it is null before Start, so StartTick does nothing
    /// until then, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private bool _disposed;

    public SyncEngine(
        IConnectivity conn,
        ILocalMirror mirror,
        IAuthService auth,
        SupabaseBookRepository books,
        SupabasePageRepository pages,
        SupabaseSessionRepository sessions,
        IEnumerable<IOfflineOutbox> outboxes,
        ILogger<SyncEngine> logger)
    {
        _conn = conn;
        _mirror = mirror;
        _auth = auth;
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _outboxes = outboxes;
        _logger = logger;
    }

    public SyncStatus Status { get; private set; }
    public event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<SyncProgressEventArgs>? Progress;

    private void OnConnectivityChanged(object? sender, bool online)
    {
        // Only the change to online starts a pass; going offline is picked up by the next pass's
        // IsOnline check.
        if (!online) return;
        StartTick();
    }

    private bool IsFamilyAdmin
    {
        get
        {
            // No resolved session (a null role) gives false.
            return _auth.CurrentRole == UserRole.Admin;
        }
    }

    private void SetStatus(SyncStatus status, string? error = null)
    {
        SyncStatusChangedEventArgs ea;
        lock (_stateLock)
        {
            // A repeat of the current status, or any change after Dispose, raises nothing; the
            // event itself is raised outside the lock, so handlers never run while it is held.
            if (_disposed || Status == status) return;
            Status = status;
            ea = new SyncStatusChangedEventArgs(status, error);
        }
        StatusChanged?.Invoke(this, ea);
    }

    private void ReportProgress(string description,
        int? current = null, int? total = null)
        => Progress?.Invoke(this,
            new SyncProgressEventArgs(description, current, total));

    public void Start()
    {
        lock (_stateLock)
        {
            // Only the first call on an engine that is not disposed takes effect; the timer's zero
            // due time starts the first pass immediately.
            if (_started || _disposed) return;
            _started = true;
            _lifetime = new CancellationTokenSource();
        }
        _conn.Changed += OnConnectivityChanged;
        _timer = new Timer(_ => StartTick(), null, TimeSpan.Zero, PollInterval);
    }

    /// <summary>
    /// Runs under the caller's token instead of the lifetime token, and the caller awaits the pass;
    /// if another pass holds the gate, this completes at once without syncing.
    /// </summary>
    public Task SyncNowAsync(CancellationToken ct = default) => RunTickAsync(SyncDrainTimeout, ct);

    private void StartTick()
    {
        // Does nothing before Start or after Dispose; the pass is not awaited, so its outcome
        // shows only through status events.
        if (_lifetime is { IsCancellationRequested: false } lifetime)
            _ = RunTickAsync(TimerCallbackDrainTimeout, lifetime.Token);
    }

    /// <summary>
    /// One pass: push each outbox (bounded by <paramref name="drainTimeout"/>), then pull the
    /// family's books, their pages and the recent sessions into the mirror. A pass that finds
    /// another one running returns at once.
    /// </summary>
    private async Task RunTickAsync(TimeSpan drainTimeout, CancellationToken ct)
    {
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            // Offline is reported as a status, while a missing user or family ends the pass with
            // its status unchanged.
            if (!_conn.IsOnline) { SetStatus(SyncStatus.Offline); return; }
            if (!_auth.IsAuthenticated || await _auth.GetFamilyIdAsync(ct).ConfigureAwait(false) is not { } familyId) return;
            SetStatus(SyncStatus.Syncing);

            using (var drain = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The outboxes drain in order under one shared budget. If it runs out, the
                // remaining outboxes are skipped for this pass, a warning is logged and the pull
                // still runs. Cancellation of ct itself is not caught here.
                drain.CancelAfter(drainTimeout);
                try
                {
                    foreach (var outbox in _outboxes)
                        ReportProgress($"Sent {await outbox.DrainAsync(drain.Token).ConfigureAwait(false)} offline change(s)");
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning("Outbox drain stopped after {Timeout}", drainTimeout);
                }
            }

            await _mirror.EnsureCreatedAsync(ct).ConfigureAwait(false);
            // Passing no filter leaves soft-deleted books out, and the rows are then narrowed to
            // the caller's family in memory.
            var books = (await _books.GetForCurrentUserAsync(null, ct).ConfigureAwait(false)).Where(b => b.FamilyId == familyId).ToList();
            await _mirror.ReplaceFamilyBooksAsync(familyId, books, ct).ConfigureAwait(false);
            for (var i = 0; i < books.Count; i++)
            {
                // For example, three books report Pages 1/3, 2/3 and 3/3.
                ReportProgress("Pages", i + 1, books.Count);
                await _mirror.ReplaceBookPagesAsync(books[i].Id, await _pages.GetForBookAsync(books[i].Id, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
            }
            await _mirror.DeleteOrphanPagesAsync(ct).ConfigureAwait(false);

            var since = DateTimeOffset.UtcNow - SessionWindow;
            // An admin loads the whole family's sessions, any other user only their own, and with
            // no user id nothing is loaded; the window starts 30 days before now.
            var sessions = IsFamilyAdmin ? await _sessions.GetForFamilyAsync(since, null, ct).ConfigureAwait(false)
                : _auth.CurrentUserId is { } userId ? await _sessions.GetForUserAsync(userId, since, null, ct).ConfigureAwait(false)
                : [];
            ReportProgress("Sessions", sessions.Count, sessions.Count);
            await _mirror.UpsertSessionsAsync(sessions, ct).ConfigureAwait(false);
            // Pruning uses the same cutoff as the fetch, so the mirror holds just the window that
            // was fetched.
            await MirrorPruner.PruneSessionsAsync(_mirror, since, ct).ConfigureAwait(false);
            SetStatus(SyncStatus.Idle);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller or by Dispose ends as Idle, not as Error.
            SetStatus(SyncStatus.Idle);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sync pass failed");
            // Any other failure, including one thrown by an outbox, ends the pass as Error with
            // its message.
            SetStatus(SyncStatus.Error, ex.Message);
        }
        finally
        {
            // Released on every path once the gate was taken, so a failed pass does not block
            // later ones.
            _gate.Release();
        }
    }

    public void Dispose()
    {
        lock (_stateLock)
        {
            // Only the first call does anything; a pass already running may still finish, but its
            // status changes are no longer raised.
            if (_disposed) return;
            _disposed = true;
        }
        _conn.Changed -= OnConnectivityChanged;
        _timer?.Dispose();
        // Cancelling the lifetime token stops background passes in progress and makes StartTick
        // ignore any later trigger.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        // Disposal has no asynchronous work, so this only calls Dispose.
        Dispose();
        return ValueTask.CompletedTask;
    }
}
