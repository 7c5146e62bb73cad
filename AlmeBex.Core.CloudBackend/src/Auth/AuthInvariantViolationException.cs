/*
 * Exception naming the sign-in step that failed. The constructor keeps the step code both in Step
 * and in the message, so "session_missing" yields "Sign-in step failed: session_missing".
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class AuthInvariantViolationException : Exception
{
    public AuthInvariantViolationException(string step) : base($"Sign-in step failed: {step}") => Step = step;

    public const string AuthorizeUrlMissing = "authorize_url_missing";
    public const string PkceVerifierMissing = "pkce_verifier_missing";
    public const string AuthorizationCodeMissing = "authorization_code_missing";

    public const string SessionMissing = "session_missing";

    /// <summary>
    /// Step codes for linking an identity, kept apart from the sign-in codes above.
    /// </summary>
    public const string LinkStartIncomplete = "link_start_incomplete";
    public const string LinkAuthorizationCodeMissing = "link_authorization_code_missing";
    public const string LinkProviderUrlMissing = "link_provider_url_missing";

    public string Step { get; }
}
