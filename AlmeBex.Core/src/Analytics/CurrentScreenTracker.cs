namespace AlmeBex.Core.Analytics;

/// <summary>Thread-safe holder for the name of the screen the reader is currently on (design.md §6.1.2).</summary>
public sealed class CurrentScreenTracker
{
    /// <summary>Locks <see cref="Enter"/> and <see cref="Current"/> against concurrent readers and writers.</summary>
    private readonly object _gate = new();

    /// <summary>The name most recently recorded by <see cref="Enter"/>; <see langword="null"/> before any screen entry.</summary>
    private string? _current;

    /// <summary>Told the new current screen after each change.</summary>
    private readonly Action<string?>? _changed;

    public CurrentScreenTracker(Action<string?>? changed = null) => _changed = changed;

    /// <summary>The most recently entered screen's name, or <see langword="null"/> before any <see cref="Enter"/>, thread-safe.</summary>
    public string? Current
    {
        get
        {
            // The lock gives callers on other threads the latest value set by Enter, not only an
            // atomic read.
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>Records <paramref name="screen"/> as the current screen, thread-safe.</summary>
    public void Enter(string screen)
    {
        lock (_gate)
        {
            // Entering the same screen again just overwrites it, and no history is kept here.
            _current = screen;
        }
        _changed?.Invoke(screen);
    }

    /// <summary>Clears the current screen if it is still <paramref name="screen"/>; another screen entered since stays.</summary>
    public void Leave(string screen)
    {
        string? now;
        lock (_gate)
        {
            if (_current == screen)
                _current = null;
            now = _current;
        }
        _changed?.Invoke(now);
    }
}
