/*
 * Keeps a realtime socket connecting in the background and runs caller-supplied subscribe
 * callbacks on background tasks once it is usable. A single connect loop retries with a doubling
 * delay. The shared `_connected` signal is completed by that loop, by the socket's Opened event or
 * by connectivity coming online, and WaitUntilConnectedAsync waits on it for a bounded time.
 * `_channelLock` lets only one subscribe callback run at a time. Cancelling `_shutdown` in Dispose
 * ends the connect loop and the retry waits, and Dispose also runs the teardown actions added
 * through Extend.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Connectivity;
namespace AlmeBex.Core.CloudBackend.Data.Repositories;
public sealed partial class RealtimeConnectionGate : IRealtimeConnectionGate, IDisposable
{
    /// <summary>
    /// Starting delay of the connect loop. It doubles after each failed attempt, up to
    /// DefaultMaxConnectDelay.
    /// </summary>
    private static readonly TimeSpan DefaultInitialConnectDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan DefaultMaxConnectDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DefaultSubscribeRetryDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Each SubscribeInBackground call tries at most five times. That gives at most four waits of
    /// the retry delay between attempts.
    /// </summary>
    private const int MaxSubscribeAttempts = 5;
    /// <summary>
    /// Upper bound on how long one subscribe attempt is awaited while it holds `_channelLock`.
    /// </summary>
    private static readonly TimeSpan DefaultMaxChannelLockHold = TimeSpan.FromSeconds(35);
    private readonly IRealtimeSocket _socket;
    private readonly IConnectivity _connectivity;
    private readonly ILogger<RealtimeConnectionGate> _logger;
    private readonly TimeSpan _initialConnectDelay;
    private readonly TimeSpan _maxConnectDelay;
    private readonly TimeSpan _subscribeRetryDelay;
    private readonly TimeSpan _maxChannelLockHold;
    /// <summary>
    /// Shared by every background subscription, so callbacks for different channels never overlap.
    /// </summary>
    private readonly SemaphoreSlim _channelLock = new(1, 1);
    /// <summary>
    /// Completed at most once and never reset, so once set, later waiters return at once.
    /// RunContinuationsAsynchronously keeps waiters' continuations off the thread that completes
    /// it, such as a socket or connectivity event thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Starts at zero and nothing but Dispose releases it. A retry wait therefore normally lasts
    /// the full retry delay.
    /// </summary>
    private readonly SemaphoreSlim _retryNow = new(0, 1);
    private readonly object _connectLock = new();
    /// <summary>
    /// Guarded by `_connectLock` and never reset, so the connect loop starts at most once per gate.
    /// </summary>
    private bool _connectStarted;
    /// <summary>How long WaitUntilConnectedAsync waits out an in-flight connect.</summary>
    private static readonly TimeSpan ConnectGrace = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Actions queued by Extend. They run in the order added, under a lock on the list itself, when
    /// the gate is disposed.
    /// </summary>
    private readonly List<Action> _teardown = [];

    /// <summary>
    /// Wraps the Supabase client in a SupabaseRealtimeSocket and passes it to the main constructor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RealtimeConnectionGate(Supabase.Client supabase, IConnectivity connectivity, ILogger<RealtimeConnectionGate> logger)
        : this(new SupabaseRealtimeSocket(supabase), connectivity, logger)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RealtimeConnectionGate(
        IRealtimeSocket socket,
        IConnectivity connectivity,
        ILogger<RealtimeConnectionGate> logger,
        TimeSpan? initialConnectDelay = null,
        TimeSpan? maxConnectDelay = null,
        TimeSpan? subscribeRetryDelay = null,
        TimeSpan? maxChannelLockHold = null)
    {
        _socket = socket ?? throw new ArgumentNullException(nameof(socket));
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        // A null logger becomes a no-op logger, while a null socket or connectivity throws. Each
        // null timing argument takes its default above.
        _logger = logger ?? NullLogger<RealtimeConnectionGate>.Instance;
        _initialConnectDelay = initialConnectDelay ?? DefaultInitialConnectDelay;
        _maxConnectDelay = maxConnectDelay ?? DefaultMaxConnectDelay;
        _subscribeRetryDelay = subscribeRetryDelay ?? DefaultSubscribeRetryDelay;
        _maxChannelLockHold = maxChannelLockHold ?? DefaultMaxChannelLockHold;
        // Both handlers complete `_connected`. Dispose detaches them.
        _connectivity.Changed += OnConnectivityChanged;
        _socket.Opened += OnSocketOpened;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubscribeInBackground(string description, Func<Task> subscribe)
    {
        if (subscribe is null) throw new ArgumentNullException(nameof(subscribe));
        // Connecting is kicked off even when the caller never waits, so the subscribe attempts
        // below have a socket to find ready.
        EnsureConnectStarted();
        _ = Task.Run(async () =>
        {
            string? lastReason = null;
            // Declared outside the loop so the one variable serves every attempt.
            System.Threading.CancellationTokenSource? cancelSource = null;
            for (int attempt = 1; attempt <= MaxSubscribeAttempts; attempt++)
            {
                if (_shutdown.IsCancellationRequested) return;
                // When offline or the socket is not ready, the attempt is used up without taking
                // the lock. Only the reason is recorded for the final warning.
                if (!_connectivity.IsOnline) lastReason = "offline";
                else if (!_socket.IsReady) lastReason = "socket_unavailable";
                else
                {
                    try
                    {
                        await _channelLock.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                        try
                        {
                            // Checked again after the lock is acquired, because the socket may
                            // have dropped while this task waited behind another subscription.
                            if (!_socket.IsReady)
                            {
                                lastReason = "socket_unavailable";
                            }
                            else
                            {
                                cancelSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                                // The bound is linked to shutdown, so either one ends the wait.
                                // WaitAsync only stops awaiting; it does not cancel the subscribe
                                // task itself.
                                cancelSource.CancelAfter(_maxChannelLockHold);
                                await subscribe().WaitAsync(cancelSource.Token).ConfigureAwait(false);
                                // A successful subscribe returns quietly and logs nothing.
                                return;
                            }
                        }
                        finally { _channelLock.Release(); }
                    }
                    catch (Exception ex) when (!_shutdown.IsCancellationRequested)
                    {
                        // Failures, including a wait that ran past the lock-hold limit, are kept
                        // as the exception type name. During shutdown the exception is not caught
                        // here and ends the background task.
                        lastReason = ex.GetType().Name;
                    }
                }
                // No wait follows the last attempt; control goes straight to the warning.
                if (attempt == MaxSubscribeAttempts) break;
                // Waits the retry delay between attempts. Shutdown cancels the wait and ends the
                // task without logging.
                try { await _retryNow.WaitAsync(_subscribeRetryDelay, _shutdown.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
            // Logged once, when all five attempts fail. lastReason holds only the cause of the
            // last attempt.
            _logger.LogWarning("Realtime subscription '{Description}' did not succeed after {Attempts} attempts; SyncEngine reconciliation remains. Reason: {Reason}",
                description, MaxSubscribeAttempts, lastReason ?? "unknown");
        });
    }

    /// <summary>The given gate, or one that never connects when there is none.</summary>
    public static IRealtimeConnectionGate OrNoOp(IRealtimeConnectionGate? gate) => gate ?? NoOpGate.Instance;

    /// <summary>Runs <paramref name="teardown"/> when the gate is disposed.</summary>
    public void Extend(Action teardown)
    {
        // Locks the list so adding cannot interleave with Dispose walking it.
        lock (_teardown) _teardown.Add(teardown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task WaitUntilConnectedAsync(CancellationToken ct = default)
    {
        // Fast path: already usable, so no connect loop is started.
        if (_connectivity.IsOnline && _socket.IsReady) return;
        EnsureConnectStarted();
        // Returns after at most ConnectGrace, or on cancellation, even if the socket never opened.
        // Callers must not assume it is ready afterwards.
        try { await _connected.Task.WaitAsync(ConnectGrace, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { }
    }

    /// <summary>
    /// One connect attempt while online; true once the socket is open, else false after
    /// <paramref name="delay"/> (or at shutdown).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<bool> WaitForOpenOrDelayAsync(TimeSpan delay)
    {
        // While offline no connect is tried; the call only sleeps the delay.
        if (_connectivity.IsOnline)
        {
            // Connect errors are logged at debug level and swallowed. Success is decided by
            // IsReady, not by whether ConnectAsync threw.
            try { await _socket.ConnectAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "Realtime connect attempt failed"); }
            if (_socket.IsReady) { _connected.TrySetResult(true); return true; }
        }
        // Cancellation at shutdown ends the sleep early and still returns false. The caller's loop
        // condition then stops the loop.
        try { await Task.Delay(delay, _shutdown.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnsureConnectStarted()
    {
        // The flag is set under the lock so that concurrent first callers start one loop, not
        // several.
        lock (_connectLock)
        {
            if (_connectStarted) return;
            _connectStarted = true;
        }
        // When the gate is already usable, the signal is completed and no loop runs.
        if (_connectivity.IsOnline && _socket.IsReady) { _connected.TrySetResult(true); return; }
        _ = Task.Run(async () =>
        {
            TimeSpan delay = _initialConnectDelay;
            while (!_shutdown.IsCancellationRequested)
            {
                if (await WaitForOpenOrDelayAsync(delay).ConfigureAwait(false))
                {
                    break;
                }
                // Doubles the delay up to the cap. With the defaults the sequence is 500 ms, 1 s,
                // 2 s, 4 s, 8 s and 16 s, then 32 s is cut to 30 s for every later attempt.
                delay = TimeSpan.FromTicks(Math.Min(_maxConnectDelay.Ticks, delay.Ticks * 2));
            }
        });
    }

    /// <summary>
    /// Only a change to online matters; going offline leaves the signal as it is. Completing it
    /// releases WaitUntilConnectedAsync callers whether or not the socket is ready.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnConnectivityChanged(object? sender, bool online)
    {
        // Coming online invalidates the previous attempt's wait time.
        // If we are still connected, resume immediately rather than blocking on the
        // normal backoff delay after transient offline->online flaps.
        if (online) _connected.TrySetResult(true);
    }

    /// <summary>
    /// Completes the shared signal each time the socket reports it opened. Only the first
    /// completion has any effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSocketOpened(object? sender, EventArgs e) => _connected.TrySetResult(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
        // Handlers are detached first, so no event can complete the signal while shutdown runs.
        _connectivity.Changed -= OnConnectivityChanged;
        _socket.Opened -= OnSocketOpened;
        // Cancelling before the teardown actions run means the connect loop and the retry waits
        // see shutdown first.
        _shutdown.Cancel();
        lock (_teardown) foreach (var teardown in _teardown) teardown();
        _retryNow.Release();
        _shutdown.Dispose();
        _channelLock.Dispose();
        _retryNow.Dispose();
    }

    private sealed class NoOpGate : IRealtimeConnectionGate
    {
        public static readonly NoOpGate Instance = new();
        /// <summary>
        /// The no-op gate finishes waits at once and never runs the subscribe callback it is given.
        /// </summary>
        public Task WaitUntilConnectedAsync(CancellationToken ct = default) => Task.CompletedTask;
        public void SubscribeInBackground(string description, Func<Task> subscribe) { }
    }
}
