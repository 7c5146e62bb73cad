using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// The signed-in family, as the repositories and the licence cache read it.
/// </summary>
public interface ICurrentFamilyContext
{
    /// <summary>The family id the cached app user belongs to, or null while none is known.</summary>
    Guid? Uid { get; }

    Task<Guid?> GetFamilyIdAsync(CancellationToken ct = default);
}

/// <summary>
/// Lets the platform know which address the credential manager should offer for the signed-in
/// account.
/// </summary>
public interface ICredentialVisibilityMarker
{
    void Mark(string email);
}

/// <summary>How a launch's session restore ended.</summary>
public enum AuthRestoreOutcome
{
    Restored,
    NoSession,
    Unreachable,
}

/// <summary>One way the current session signed in (provider key and, for email, the address).</summary>
public sealed record SignInIdentity(string Provider, string? Email);

/// <summary>Which alternatives to deleting the whole account are open.</summary>
public sealed record AccountDeleteOptions(bool CanRetainMaterial, bool CanUseDifferentAccount, bool CanKeepFamily);

/// <summary>The session ended without a sign-out, so the shell tears down to the sign-in page.</summary>
public sealed class SessionGoneShellTeardownRequestedEventArgs : EventArgs
{
    public string Reason { get; init; } = "";
}

/// <summary>Provider keys of the identities an account can hold.</summary>
public static class AccountIdentityMap
{
    public const string EmailProvider = "email";
}
