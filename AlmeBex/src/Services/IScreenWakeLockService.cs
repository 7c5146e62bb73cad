namespace AlmeBex.Services;

/// <summary>Keeps the screen on while the app records or plays.</summary>
public interface IScreenWakeLockService
{
    /// <summary>Holds the screen on; false when the platform refused.</summary>
    bool Acquire();

    void RequestRelease();
}

/// <summary>For platforms without a wake lock: nothing is held, so <see cref="Acquire"/> reports false.</summary>
public sealed class NoOpScreenWakeLockService : IScreenWakeLockService
{
    public bool Acquire() => false;

    public void RequestRelease() { }
}
