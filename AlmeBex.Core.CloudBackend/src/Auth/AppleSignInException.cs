/*
 * Exception exposing a numeric code, domain string, authorization outcome and localized
 * description.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class AppleSignInException : Exception
{
    public long Code { get; }
    public string Domain { get; }
    public AppleAuthorizationOutcome Outcome { get; }
    public string LocalizedDescription { get; }
}
