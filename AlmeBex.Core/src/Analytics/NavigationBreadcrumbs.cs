namespace AlmeBex.Core.Analytics;

/// <summary>Bounded "where was I" breadcrumb log for the app's internal error messages (design.md §6.1.2, §6.5.3) — a fixed-capacity ring of the most recently entered screens.</summary>
public sealed class NavigationBreadcrumbs
{
    /// <summary>At most this many entries are retained; an older entry is evicted when a fresh one would exceed it.</summary>
    public const int Capacity = 12;

    /// <summary>Locks <see cref="Record"/> and <see cref="Current"/> against concurrent readers and writers.</summary>
    private readonly object _gate = new();

    /// <summary>The bounded entries, oldest first; <see cref="Capacity"/> is the ring size.</summary>
    private readonly List<(string Screen, DateTimeOffset At)> _entries = new(Capacity);

    /// <summary>The most recently recorded screen's name, or <see langword="null"/> before any <see cref="Record"/>, thread-safe.</summary>
    public string? Current
    {
        get
        {
            lock (_gate)
            {
                // An empty list yields null rather than indexing past the end.
                return _entries.Count == 0 ? null : _entries[^1].Screen;
            }
        }
    }

    /// <summary>Records <paramref name="screen"/> stamped <paramref name="now"/>, evicting the oldest once at <see cref="Capacity"/>, thread-safe.</summary>
    public void Record(string screen, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Evicting before adding keeps Count at most Capacity: the thirteenth record drops the
            // first, leaving twelve.
            if (_entries.Count == Capacity)
            {
                // Removing from the front keeps the list oldest-first, so the last entry is always
                // the newest.
                _entries.RemoveAt(0);
            }

            _entries.Add((screen, now));
        }
    }
}
