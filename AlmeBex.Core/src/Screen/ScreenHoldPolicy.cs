namespace AlmeBex.Core.Screen;

/// <summary>
/// When the screen is held awake: while the app wants it (recording, playing, analysing) and
/// the user has been active within <see cref="IdleTimeout"/>.
/// </summary>
public sealed class ScreenHoldPolicy
{
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    private readonly Func<DateTimeOffset> _now;
    private bool _wanted;
    private DateTimeOffset? _lastObserved;

    public ScreenHoldPolicy() : this(() => DateTimeOffset.UtcNow) { }

    public ScreenHoldPolicy(Func<DateTimeOffset> now) => _now = now;

    /// <summary>The state that asks for the hold.</summary>
    public bool Wanted => true;

    /// <summary>The state that ends the hold.</summary>
    public bool StopHolding() => false;

    /// <summary>Records what the app wants now; true when that changed. Wanting starts the idle window afresh.</summary>
    public bool Pulse(bool wanted)
    {
        if (wanted == _wanted)
            return false;
        _wanted = wanted;
        if (wanted)
            _lastObserved = _now();
        return true;
    }

    /// <summary>Nothing wants the screen held.</summary>
    public bool Dormant => !_wanted;

    /// <summary>Records user activity; true while a hold is wanted.</summary>
    public bool Observe()
    {
        _lastObserved = _now();
        return _wanted;
    }

    public bool RecentlyObserved => _lastObserved is { } at && _now() - at < IdleTimeout;
}
