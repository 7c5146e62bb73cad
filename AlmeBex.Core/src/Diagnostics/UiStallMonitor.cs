using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Watches the UI thread from off it and reports a freeze the moment it begins, not after it ends.
///
/// A background thread posts a probe to the UI thread at a fixed cadence and times how long the
/// probe waits for delivery. A gap far beyond the watchdog's own cadence means the UI thread could
/// not pull the next message off its queue. While a probe is still undelivered after the
/// still-blocked delay, <see cref="StillBlocked"/> fires from the watchdog thread; once it is
/// delivered, a threshold-crossing gap is counted, logged and reported through
/// <see cref="StallObserved"/>.
/// </summary>
public sealed class UiStallMonitor : IDisposable
{
    /// <summary>
    /// Platform post seam: runs <c>action</c> on the UI thread.
    /// False when the message loop is gone, which ends the watchdog.
    /// </summary>
    private readonly Func<Action, bool> _post;
    private readonly ILogger _log;
    private readonly TimeSpan _threshold;
    private readonly CancellationTokenSource _stop = new();
    private Thread? _worker;
    /// <summary>
    /// Written only by the watchdog thread, once per threshold-crossing gap.
    /// </summary>
    private int _stalls;
    private readonly TimeSpan _interval;
    private readonly Func<StallScreen> _screen;
    private Action<TimeSpan>? _stallObserved;
    private Action<TimeSpan>? _stillBlocked;
    private readonly TimeSpan _stillBlockedAfter;

    /// <summary>How often the watchdog posts its probe.</summary>
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>How long a probe may stay undelivered before <see cref="StillBlocked"/> fires.</summary>
    private static readonly TimeSpan DefaultStillBlockedAfter = AnrClass;

    /// <summary>
    /// The defaults are a 1 s stall threshold, a 100 ms probe cadence and a 5 s still-blocked
    /// alert.
    /// </summary>
    public UiStallMonitor(
        Func<Action, bool> post,
        ILogger log,
        TimeSpan? threshold = null,
        TimeSpan? interval = null,
        TimeSpan? stillBlockedAfter = null,
        Func<StallScreen>? screen = null)
    {
        _post = post;
        _log = log;
        _threshold = threshold ?? DefaultThreshold;
        _interval = interval ?? DefaultInterval;
        // A momentary hitch passes without an alert; only a UI thread blocked this long raises one.
        _stillBlockedAfter = stillBlockedAfter ?? DefaultStillBlockedAfter;
        // The default screen has null Screen and Trail, which takes the "UI stopped AFTER" log
        // branch with empty values.
        _screen = screen ?? (static () => default);
    }

    /// <summary>
    /// What was on screen when the watchdog last fired, kept as a screen and its navigation trail
    /// rather than joined into one string.
    /// </summary>
    public readonly record struct StallScreen(string Screen, string Trail);

    /// <summary>A full second without running a posted callback.</summary>
    public static TimeSpan DefaultThreshold => TimeSpan.FromSeconds(1);

    /// <summary>The ANR class itself, ~5 s.</summary>
    public static TimeSpan AnrClass => TimeSpan.FromSeconds(5);

    /// <summary>The gap that counts as a stall.</summary>
    public TimeSpan Threshold => _threshold;

    public int Stalls => _stalls;

    /// <summary>
    /// Fires on every threshold-crossing stall once the UI thread runs the probe again, with the
    /// measured gap; never for a clean run. Subscribers: trim + self-heal.
    /// </summary>
    public event Action<TimeSpan>? StallObserved
    {
        add => _stallObserved += value;
        remove => _stallObserved -= value;
    }

    /// <summary>
    /// Fires once per freeze, a few seconds after it begins, if the UI thread is <i>still</i>
    /// blocked. A freeze that long is ANR-class: the user sees no response from the app at all, so
    /// the caller raises the app's own error alert with the real cause instead of waiting to be
    /// force-quit.
    /// </summary>
    public event Action<TimeSpan>? StillBlocked
    {
        add => _stillBlocked += value;
        remove => _stillBlocked -= value;
    }

    public void Start()
    {
        // A second call does nothing, and the monitor has no way to restart its thread.
        if (_worker != null) return;
        _worker = new Thread(Run)
        {
            IsBackground = true,
            Name = "Almebex.UiStallMonitor",
        };
        _worker.Start();
    }

    private void Run()
    {
        // One event is reused for every probe and reset before each post. Each loop waits for its
        // probe to arrive before posting the next.
        var delivered = new ManualResetEventSlim(initialState: false);
        while (!_stop.IsCancellationRequested)
        {
            // Sleeps one interval between probes. Dispose wakes this wait, and the thread exits.
            if (_stop.Token.WaitHandle.WaitOne(_interval)) return;

            delivered.Reset();
            // Set on the UI thread inside the probe. It is read only after delivered.Wait returns
            // true.
            long deliveredAt = 0;
            // Tick count in milliseconds, so gaps are measured to the millisecond.
            long armed = Environment.TickCount64;
            bool posted;
            try
            {
                posted = _post(() =>
                {
                    deliveredAt = Environment.TickCount64;
                    delivered.Set();
                });
            }
            catch
            {
                // A post that throws ends the watchdog for good, the same as a post that returns
                // false.
                return;
            }
            if (!posted) return;

            // Wait for the probe while it is still queued, so a freeze is seen as it grows rather
            // than only once it is over.
            bool alerted = false;
            try
            {
                // Wakes every interval to check how long the probe has been blocked. Dispose makes
                // the wait throw OperationCanceledException.
                while (!delivered.Wait(_interval, _stop.Token))
                {
                    var blockedFor = TimeSpan.FromMilliseconds(Environment.TickCount64 - armed);
                    // Fires at most once per probe. With the defaults it fires on the first wake
                    // at or after 5 s, and later wakes only keep waiting.
                    if (alerted || blockedFor < _stillBlockedAfter) continue;
                    alerted = true;
                    // Exceptions from subscribers are logged and swallowed, so one bad handler
                    // does not stop the watchdog.
                    try
                    {
                        _log.LogWarning("UI thread still blocked after {BlockedMs}ms.", (long)blockedFor.TotalMilliseconds);
                        _stillBlocked?.Invoke(blockedFor);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "UI stall monitor threw while reporting a blocked UI thread.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // This includes the time the probe waited in the queue. Armed at 10000 and delivered
            // at 11250 gives 1250 ms, which is a stall against the 1 s default.
            var late = deliveredAt - armed;
            if (late < _threshold.TotalMilliseconds) continue;

            try
            {
                _stalls++;
                var gap = TimeSpan.FromMilliseconds(late);
                _log.LogWarning(
                    "UI thread did not run a posted callback for {GapMs}ms (stall #{Stall}); trimming weak handler lists and reloading the page.",
                    late, _stalls);
                var (screen, trail) = _screen();
                // Only a named screen with an empty trail logs the "freeze point unknown" line.
                // Every other combination, including both empty, logs the AFTER line.
                if (!string.IsNullOrEmpty(screen)
                    && string.IsNullOrEmpty(trail))
                {
                    _log.LogWarning("Diagnostics stop-trail empty; freeze point unknown");
                }
                else
                {
                    _log.LogWarning("UI stopped AFTER \"{Trail}\" on {Screen}", trail, screen);
                }
                // Runs on the watchdog thread, not the UI thread. The event also fires for a stall
                // that StillBlocked already reported.
                _stallObserved?.Invoke(gap);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "UI stall monitor threw while recording a main-thread gap.");
            }
        }
    }

    /// <summary>
    /// Only signals the worker, which exits at its next wait. A callback that is already running
    /// still completes.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
