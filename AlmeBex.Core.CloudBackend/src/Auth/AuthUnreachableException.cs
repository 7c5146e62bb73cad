namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// The account provider could not be reached at all - the device is offline or the link is down.
/// </summary>
/// <remarks>
/// <para>
/// A DISTINCT failure from a rejected request. It travels through the SAME closed-enum
/// classification channel the provider's replies use (<c>AccountOutage</c>), so every
/// frontend already renders it with its native "Check your internet connection and try
/// again" - no new string anywhere, matching Ionic's Offline kind.
/// </para>
/// <para>
/// The payoff is the sweeper: <see cref="AuthFailure.RunAsync"/> deliberately
/// leaves this out of "the backend answered", so an offline dashboard load leaves the
/// parent's sweep commitment alone instead of converting a temporary absence into a fork.
/// </para>
/// </remarks>
public sealed class AuthUnreachableException : Exception
{
    /// <summary>
    /// The message when the connecting request named nothing more specific - offline
    /// (<c>HttpRequestError</c>) or timed
    /// out. Phrased in AlmeBex's own terms because it is what a parent reads.
    /// </summary>
    public const string DefaultMessage =
        "Couldn't reach the AlmeBex server - the device appears to be offline.";
}
