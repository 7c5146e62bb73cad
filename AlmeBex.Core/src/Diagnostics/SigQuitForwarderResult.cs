namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Outcome of installing the SIGQUIT forwarder: its status, the catcher thread, the handler it
/// replaced, the errno of a failed step and whether it chains to the previous handler.
/// </summary>
public sealed record SigQuitForwarderResult(
    SigQuitForwarderStatus Status,
    int CatcherTid,
    SigQuitPreviousHandler Previous,
    int Errno,
    bool ChainsPrevious,
    string? Detail = null)
{
    /// <summary>
    /// One shared instance, so every read of NotAttempted returns the same object; its Previous
    /// holds the type's default value rather than a replaced handler.
    /// </summary>
    private static readonly SigQuitForwarderResult NotAttemptedResult =
        new(SigQuitForwarderStatus.NotAttempted, 0, default!, 0, false);

    /// <summary>True when the forwarder is installed and receiving the signal.</summary>
    public bool IsActive => Status == SigQuitForwarderStatus.Installed;

    /// <summary>The result reported before any install was tried.</summary>
    public static SigQuitForwarderResult NotAttempted => NotAttemptedResult;
}
