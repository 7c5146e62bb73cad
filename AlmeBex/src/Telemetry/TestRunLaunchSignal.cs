namespace AlmeBex.Telemetry;

/// <summary>
/// Whether the running program was started by a platform launch for a test
/// run. Volatile because it is written from a launch callback that makes no
/// synchronization guarantees.
/// </summary>
internal static class TestRunLaunchSignal
{
    /// <summary>
    /// Volatile, so a read on another thread sees the latest value written by the launch callback.
    /// </summary>
    private static volatile bool _fromPlatformLaunch;

    public static bool FromPlatformLaunch
    {
        set => _fromPlatformLaunch = value;
    }
}
