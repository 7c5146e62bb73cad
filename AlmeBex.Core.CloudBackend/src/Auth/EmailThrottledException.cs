/*
 * Exception exposing a retry-after delay as a get-only TimeSpan.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class EmailThrottledException : Exception
{
    public TimeSpan RetryAfter { get; }
}
