/*
 * Exposes one static read-only duration of 150 milliseconds for shared use.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public static class AppleWebFallbackDiagnostics
{
    public static readonly TimeSpan HumanDismissalFloor = TimeSpan.FromMilliseconds(150);
}
