namespace AlmeBex.Core.Desktop;

/// <summary>
/// Retry policy for opening the single-instance Mutex on launch, so a concurrent
/// Mutex.OpenExisting in another launching process does not crash this launch.
///
/// The retry is short enough that a second launch still feels instant and genuinely competing
/// launches still fail promptly.
///
/// Transient conditions (Windows error 5 ACCESS_DENIED, 32/33) retry within the budget. A name
/// genuinely in use by a LIVE sibling process is indistinguishable from a dying one and is
/// treated transient, so a second launch waits out that process's natural exit rather than
/// OpenExisting crashing.
/// </summary>
public static class FirstLaunchRetryPolicy
{
    /// <summary>
    /// Windows error codes for access denied, sharing violation and lock violation.
    /// </summary>
    public const int ErrorAccessDenied = 5;
    public const int ErrorSharingViolation = 32;
    public const int ErrorLockViolation = 33;
    /// <summary>
    /// The total time a launch will keep retrying before it gives up.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(2500);

    /// <summary>
    /// The first attempt is immediate. The delays add up to 2600 ms, which is more than Budget.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(750),
        TimeSpan.FromMilliseconds(1000),
    };
}
