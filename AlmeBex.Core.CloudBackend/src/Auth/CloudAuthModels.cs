using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// One external identity linked to the signed-in account: a provider sign-in or an
/// email address.
/// </summary>
/// <param name="IdentityId">Provider-local id; the handle for unlink.</param>
/// <param name="Provider">Provider key: the literal <c>"email"</c> for an address, else the sign-in provider's own key.</param>
/// <param name="DisplayName">Provider handle, empty for an address.</param>
/// <param name="Email">The address an <see cref="IsEmail"/> entry names, else <see langword="null"/>.</param>
/// <param name="LinkedAt">When the identity was linked; <see langword="null"/> when no timestamp is known.</param>
public sealed record LinkedIdentity(
    string IdentityId,
    string Provider,
    string DisplayName,
    string? Email,
    DateTimeOffset? LinkedAt)
{
    /// <summary>
    /// True for an entry the user signs in with by email rather than through a
    /// provider.
    /// </summary>
    public bool IsEmail =>
        string.Equals(Provider, AccountIdentityMap.EmailProvider, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The identity the sign-in gate holds for an offline session.
/// </summary>
/// <param name="AuthUserId">The authentication user id.</param>
/// <param name="UserId">The members-row id.</param>
/// <param name="FamilyId">The family id.</param>
/// <param name="Role">The user's role.</param>
/// <param name="DisplayName">The user's display name.</param>
public sealed record OfflineIdentity(
    Guid AuthUserId,
    Guid UserId,
    Guid FamilyId,
    UserRole Role,
    string DisplayName);

/// <summary>
/// The provider redirected back carrying an OAuth error instead of a session.
/// </summary>
public sealed class OAuthCallbackErrorException : Exception
{
    /// <summary>Creates the exception for a provider error pair.</summary>
    /// <param name="code">The rendered error code.</param>
    /// <param name="description">The provider's error description, or empty when it sent none.</param>
    /// <param name="detail">Further callback parameters; empty when none were carried.</param>
    public OAuthCallbackErrorException(string code, string description, string detail)
        : base(description.Length > 0 ? $"OAuth sign-in failed: {code}: {description}" : $"OAuth sign-in failed: {code}")
    {
        // The message drops the description part when it is empty, so code "access_denied" with no
        // description reads "OAuth sign-in failed: access_denied". The raw parts stay available
        // separately.
        Code = code;
        // An empty description is stored as given, not turned into null.
        Description = description;
        // Detail never reaches the exception message. Callers can read it only from this property.
        Detail = detail;
    }

    /// <summary>
    /// The callback parameters that are not treated as extra provider detail.
    /// </summary>
    private static readonly string[] KnownParameters =
    [
        "error",
        "error_code",
        "error_description",
        "state",
        "code_challenge",
        "code_challenge_method",
    ];

    private static readonly string[] UpstreamFaultCodes;

    /// <summary>Further callback parameters the provider carried.</summary>
    public string Detail { get; }

    /// <summary>The provider's error code.</summary>
    public string Code { get; }

    /// <summary>The provider's error description.</summary>
    public string Description { get; }

    /// <summary>True when the error names a fault upstream of the provider.</summary>
    public bool IsUpstreamFault { get; }
}

/// <summary>
/// A sign-in fault reported by an OAuth provider.
/// </summary>
public sealed class OAuthProviderFaultException : Exception
{
    /// <summary>The provider that reported the fault.</summary>
    public string ProviderName { get; }
}

/// <summary>
/// A sign-in or linking wait ran out.
/// </summary>
public sealed class OAuthTimedOutException : Exception
{
    /// <summary>Creates the exception naming how long the wait ran.</summary>
    public OAuthTimedOutException(TimeSpan waited, Exception? inner = null)
        : base($"OAuth sign-in timed out after {waited}.", inner)
    {
        // The message uses TimeSpan's default format, so a 30-second wait shows as "00:00:30".
        Waited = waited;
    }

    /// <summary>How long the wait ran.</summary>
    public TimeSpan Waited { get; }
}
