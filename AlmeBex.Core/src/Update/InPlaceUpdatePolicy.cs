/*
 * Shared settings for in-place updates: four timing intervals and named integer error codes, all
 * exposed as static members so callers read one common set of values.
 */
namespace AlmeBex.Core.Update;

public static class InPlaceUpdatePolicy
{
    public static readonly TimeSpan StallTimeout;

    public static readonly TimeSpan StagingStaleAfter;

    public static readonly TimeSpan WatchdogInterval;

    public static readonly TimeSpan CancelGrace;

    /// <summary>
    /// The hex literals exceed int.MaxValue, so unchecked is needed for the cast to compile; it
    /// keeps the bit pattern and yields a negative int.
    /// </summary>
    public const int ErrorInstallOpenPackageFailed = unchecked((int)0x80073CF0);

    public const int ErrorInstallNetworkFailure = unchecked((int)0x80073CF5);

    public const int ErrorInstallCancel = unchecked((int)0x80073CF8);

    public const int ErrorInstallPackageAlreadyExists = unchecked((int)0x80073CFB);

    public const int ErrorInstallResourcesInUse = unchecked((int)0x80073D02);

    public const int ErrorCancelled = unchecked((int)0x800704C7);
}
