namespace AlmeBex.Core.Analytics;

/// <summary>Counts time only while the reader is present: gaps longer than the idle timeout are ignored outright (design.md §6.1.3).</summary>
public sealed class ActivePracticeTimer
{
    /// <summary>Two minutes — a gap longer than this is treated as the reader stepping away, not reading.</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(2);

    /// <summary>Locks <see cref="Touch"/>, <see cref="Reset"/>, <see cref="Active"/> against the platform's interaction and render callbacks.</summary>
    private readonly object _gate = new();

    /// <summary>Upper bound on one counted gap; gaps at or above this are dropped, so the reader's pause is never charged to the timer.</summary>
    private readonly TimeSpan _idleTimeout;

    /// <summary>When the most recent, still un-counted, <see cref="Touch"/> arrived; <see langword="null"/> before any touch.</summary>
    private DateTimeOffset? _lastTouch;

    /// <summary>Active time already banked from valid gaps (or since the last <see cref="Reset"/>), not counting the open gap.</summary>
    private TimeSpan _active;

    /// <param name="idleTimeout">Override the <see cref="DefaultIdleTimeout"/>; <see langword="null"/> uses the default.</param>
    public ActivePracticeTimer(TimeSpan? idleTimeout = null)
    {
        // With a zero timeout no positive gap passes the check, so nothing is ever counted.
        _idleTimeout = idleTimeout ?? DefaultIdleTimeout;
    }

    /// <summary>Current accumulated active time as of the last <see cref="Touch"/>, thread-safe.</summary>
    public TimeSpan Active
    {
        get
        {
            lock (_gate)
            {
                return _active;
            }
        }
    }

    /// <summary>The accumulated active time truncated to whole milliseconds.</summary>
    public int ActiveMilliseconds => (int)Active.TotalMilliseconds;

    /// <summary>Records a touch; counts the gap back to the previous touch in active time unless the gap is at or over the idle timeout, thread-safe.</summary>
    public void Touch(DateTimeOffset now)
    {
        lock (_gate)
        {
            // The first touch after construction or Reset only starts the clock and adds no time.
            if (_lastTouch is { } last)
            {
                TimeSpan gap = now - last;

                // Strict less-than drops a gap equal to the timeout as well. The gap counts whole
                // or not at all, never capped: with two minutes, a 90 s gap adds 90 s and a 5 min
                // gap adds nothing.
                if (gap < _idleTimeout)
                {
                    _active += gap;
                }
            }

            // The stamp moves on even after a dropped gap, so counting resumes from this touch
            // once the reader returns.
            _lastTouch = now;
        }
    }

    /// <summary>Clears accumulated active time and the open gap, so the next <see cref="Touch"/> starts a fresh session, thread-safe.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _active = TimeSpan.Zero;
            // Clearing the stamp keeps the gap that spans the reset from being counted on the next
            // touch.
            _lastTouch = null;
        }
    }
}
