using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Monotonic, bounded recorder of named startup phases.
///
/// It exists because "the app launched in N" is a single number with no name attached. Each
/// Mark captures a monotonic offset and the calling thread, so the diagnostics overlay can show
/// what launch was doing. RecordUiStall is how the overlay reports a frozen UI thread to the rest
/// of the app.
///
/// Bounded by <see cref="MaxPhases"/> so a missing Freeze or a runaway caller cannot grow memory.
/// Marking is thread-safe: the startup phases run one per background warm-up task concurrently and
/// the UI thread marks too, and a plain counter-and-array write loses phases under that race. The
/// counter is interlocked and the list is a ConcurrentQueue.
/// </summary>
public sealed class StartupTraceRecorder
{
    public const int MaxPhases = 200;

    /// <summary>
    /// A UI-thread gap this long earns a stop-trail mark, far above a normal render or tick and
    /// comfortably below the seconds that make a window read as frozen.
    /// </summary>
    public const double UiStallMarkThresholdMs = 250;

    /// <summary>
    /// Not running until Start or the first Mark, so ElapsedMs reads 0 before then.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private readonly ConcurrentQueue<Phase> _phases = new();
    /// <summary>
    /// Counts every attempt, including the ones rejected past MaxPhases. It can therefore exceed
    /// MaxPhases while the queue holds at most MaxPhases entries.
    /// </summary>
    private int _phaseCount;
    private volatile bool _started;
    private volatile bool _frozen;
    /// <summary>
    /// Written before _frozen is set. The volatile write then publishes it to any thread that sees
    /// _frozen as true.
    /// </summary>
    private double _frozenMs;
    /// <summary>
    /// Changed only through the compare-exchange loop in RecordUiStall, so concurrent reporters
    /// never lower it.
    /// </summary>
    private double _maxUiStallMs;
    private int _uiStallCount;

    public double ElapsedMs => _frozen ? _frozenMs : _clock.Elapsed.TotalMilliseconds;

    public bool IsFrozen => _frozen;

    /// <summary>
    /// Start the clock. Idempotent, and deliberately NOT done in the constructor so the startup
    /// process can decide when the measured window begins instead of inheriting the
    /// field-initialiser time.
    /// </summary>
    public void Start()
    {
        // A race between two callers does no harm, because Stopwatch.Start on a running clock does
        // nothing.
        if (_started) return;
        _clock.Start();
        _started = true;
    }

    /// <summary>Record a named phase boundary. Cheap, bounded, never logs.</summary>
    public void Mark(string name)
    {
        // The first Mark starts the clock itself, so a phase marked without an earlier Start reads
        // about 0 ms.
        if (!_started) Start();
        // The check is inside the increment rather than a separate read, so the case that matters,
        // several threads marking at once, can never land one mark too many.
        if (Interlocked.Increment(ref _phaseCount) > MaxPhases) return;

        // Marks carry no duration and are never flagged as UI-thread phases, so UiSyncMs skips
        // them.
        _phases.Enqueue(new Phase(
            name,
            _clock.Elapsed.TotalMilliseconds,
            DurationMs: null,
            Environment.CurrentManagedThreadId,
            OnMainThread: false,
            RunsOnUiThread: false));
    }

    /// <summary>
    /// The worst UI-thread gap any overlay tick measured after startup. Drives the "Stall!" tint and
    /// the verdict, so there is one definition of a freeze instead of two.
    /// </summary>
    public double MaxUiStallMs => Volatile.Read(ref _maxUiStallMs);

    /// <summary>
    /// Monotonic offset (ms since the clock started) at which the worst marked stall was recorded;
    /// -1 when none has been. It is what lets the overlay show how long ago that worst stall
    /// happened.
    /// </summary>
    public double WorstStallAtMs
    {
        get
        {
            // Stays -1 when the trail has no stall marks, or when the cap rejected them.
            double worst = -1;
            double at = -1;
            foreach (var phase in _phases)
            {
                if (phase.Name?.StartsWith("uiStall.", StringComparison.Ordinal) != true) continue;
                // The gap is read back from the mark name. "uiStall.313" parses to 313, so the
                // comparison works on whole milliseconds.
                if (double.TryParse(phase.Name.AsSpan("uiStall.".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)
                    && ms >= worst)
                {
                    // Using >= means that on equal gaps the mark enqueued later wins.
                    worst = ms;
                    at = phase.StartMs;
                }
            }
            return at;
        }
    }

    /// <summary>
    /// How many post-startup UI-thread gaps have cleared <see cref="UiStallMarkThresholdMs"/>.
    /// </summary>
    public int UiStallCount => _uiStallCount;

    /// <summary>
    /// Duration of the most recent timed phase that ran on the UI thread. A negative value means
    /// no such phase was recorded.
    /// </summary>
    public double UiSyncMs
    {
        get
        {
            // -1 is returned when no timed UI-thread phase is in the queue. Using >= means the
            // later-enqueued phase wins a tie on start time.
            double latest = -1;
            double latestStart = double.MinValue;
            foreach (var phase in _phases)
            {
                if (!phase.RunsOnUiThread || phase.DurationMs is not { } duration) continue;
                if (phase.StartMs >= latestStart)
                {
                    latestStart = phase.StartMs;
                    latest = duration;
                }
            }
            return latest;
        }
    }

    /// <summary>
    /// Fold in how late an overlay tick ran. Keeps only the worst.
    /// </summary>
    public void RecordUiStall(double lateMs)
    {
        // Zero and negative lateness are ignored.
        if (lateMs <= 0) return;
        // Measured after startup is frozen: boot is reported in one figure and should not change,
        // and an overlay tick that ran before it could pass for a boot freeze.
        if (!_frozen) return;

        // The max is folded in before the marks below can be skipped, so the CAS retry loop doesn't
        // repeat the mark enqueue with stale fields.
        double previous;
        // Retries only when another thread changed the max in between. With a max of 300 and
        // reports of 400 and 500, the max ends at 500 whatever the order.
        do
        {
            previous = Volatile.Read(ref _maxUiStallMs);
            // A gap no larger than the current max leaves it unchanged, but it still goes on to
            // the mark check below.
            if (lateMs <= previous) break;
        } while (Interlocked.CompareExchange(ref _maxUiStallMs, lateMs, previous) != previous);

        // Only a gap past the threshold earns a mark, so ordinary ticks do not fill the bounded
        // trail and evict the startup phases.
        if (lateMs < UiStallMarkThresholdMs) return;

        // The gap is rounded to whole ms, so 312.6 becomes "uiStall.313". The count below still
        // rises when the cap rejects the mark, so UiStallCount can exceed the number of stall
        // marks.
        Mark("uiStall." + lateMs.ToString("0"));
        Interlocked.Increment(ref _uiStallCount);
    }

    /// <summary>
    /// Fix the recorded duration at the first-window value so later startup work is reported
    /// separately and never redefines the headline. Call it as close as possible to the moment the
    /// main window becomes visible.
    /// </summary>
    public void Freeze()
    {
        if (_frozen) return;
        // Only the first call fixes the value. Calling Freeze before Start fixes it at 0.
        _frozenMs = _clock.Elapsed.TotalMilliseconds;
        _frozen = true;
    }

    /// <summary>One recorded phase.</summary>
    public readonly record struct Phase(
        string Name,
        double StartMs,
        double? DurationMs,
        int ThreadId,
        bool OnMainThread,
        bool RunsOnUiThread);

    /// <summary>Times a phase from creation to Dispose and records it with its duration.</summary>
    private sealed class PhaseScope : IDisposable
    {
        private StartupTraceRecorder _owner;
        private string _name;
        private double _startMs;
        private bool _onUiThread;
        private bool _disposed;

        public PhaseScope(StartupTraceRecorder owner, string name, double startMs, bool onUiThread)
        {
            _owner = owner;
            _name = name;
            _startMs = startMs;
            _onUiThread = onUiThread;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (Interlocked.Increment(ref _owner._phaseCount) > MaxPhases) return;

            var endMs = _owner._clock.Elapsed.TotalMilliseconds;
            _owner._phases.Enqueue(new Phase(
                _name,
                _startMs,
                DurationMs: endMs - _startMs,
                Environment.CurrentManagedThreadId,
                OnMainThread: _onUiThread,
                RunsOnUiThread: _onUiThread));
        }
    }

    /// <summary>A scope that records nothing.</summary>
    private sealed class NoopScope : IDisposable
    {
        public static readonly NoopScope Instance = new();

        public void Dispose()
        {
        }
    }
}
