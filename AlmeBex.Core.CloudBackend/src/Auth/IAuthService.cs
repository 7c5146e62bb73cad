using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Authentication and identity service. Backed by Supabase Auth (GoTrue) via the
/// Supabase <c>Supabase.Gotrue.Client</c>.
///
/// Two sign-in paths are supported:
///  • Email OTP — the user requests a 6-digit code, types it; GoTrue issues a JWT.
///  • Sign in with Apple — uses the native AppleID auth controller and trades the
///    resulting id_token at Supabase via signInWithIdToken.
///
/// The session is restored on <see cref="InitializeAsync"/> and refreshes its JWT
/// before expiry.
/// </summary>
public interface IAuthService : ICurrentFamilyContext
{
    /// <summary>
    /// Signed in does not imply HasAppUser. A new auth user has no app_user row until
    /// CreateFamilyAsync, JoinFamilyAsync or an invite acceptance creates one.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>True when the signed-in auth user has a row in <c>app_user</c>. Becomes
    /// false after <see cref="DeleteAccountAsync"/>.</summary>
    bool HasAppUser { get; }

    /// <summary>The Supabase <c>auth.users.id</c> for the current session, or null
    /// when signed out. Not the same as <see cref="CurrentUserId"/>, which is the
    /// app-domain <c>app_user.id</c>.</summary>
    Guid? CurrentAuthUserId { get; }

    /// <summary>The app-domain <c>app_user.id</c> this session resolved to, or null while
    /// none is known.</summary>
    Guid? CurrentUserId { get; }
    /// <summary>
    /// Nullable like the ids above, so role checks must handle null rather than assume a resolved
    /// session.
    /// </summary>
    UserRole? CurrentRole { get; }
    string? CurrentEmail { get; }
    string? CurrentDisplayName { get; }

    /// <summary>The app user this session resolved to, or null while none is known.</summary>
    User? CurrentUser { get; }

    /// <summary><see cref="CurrentUserId"/> as text, or null while none is known.</summary>
    string? UserId { get; }

    /// <summary>The current session's JWT, or null when signed out.</summary>
    string? AccessToken { get; }

    /// <summary>The current JWT with the app user and family it acts for, read without a network
    /// call; null when signed out or while no app user is known.</summary>
    AccessTokenSnapshot? TryGetAccessTokenSync();

    /// <summary>Restore the last session. Call once at startup.</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>Refresh the JWT using the persisted refresh token. No-op if signed out.</summary>
    Task<bool> RefreshSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs <paramref name="operation"/>; if it fails with an expired-token error, refreshes
    /// the session once and runs it again.
    /// </summary>
    Task<T> ExecuteWithJwtRetryAsync<T>(Func<Task<T>> operation, CancellationToken ct = default);

    /// <summary>
    /// Sends the sign-in code to <paramref name="email"/>.
    /// </summary>
    Task SendSignInEmailAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Verifies the emailed code, establishing the session.
    /// </summary>
    Task VerifySignInCodeAsync(string email, string code, CancellationToken ct = default);

    /// <summary>
    /// Sends a code to <paramref name="email"/> that signs the account in through
    /// <see cref="VerifySignInCodeAsync"/>, after which <see cref="SetPasswordAsync"/> sets the new password.
    /// </summary>
    Task SendPasswordResetAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Creates an account with an email and password.
    /// </summary>
    Task SignUpWithPasswordAsync(string email, string password, CancellationToken ct = default);
    
    /// <summary>
    /// Completes SignUpWithPasswordAsync with the code sent to that same email.
    /// </summary>
    Task VerifySignUpCodeAsync(string email, string code, CancellationToken ct = default);

    /// <summary>
    /// Signs in with an email and password.
    /// </summary>
    Task SignInWithPasswordAsync(string email, string password, CancellationToken ct = default);

    /// <summary>
    /// "Sign in with Google/Microsoft/Apple" — drives the provider's sign-in, then raises
    /// <see cref="AuthStateChanged"/>.
    /// </summary>
    Task SignInWithOAuthAsync(OAuthProvider provider, CancellationToken ct = default);
    
    /// <summary>
    /// Sets the signed-in account's password, whether the account had one before or not.
    /// Requires an active session.
    /// </summary>
    Task SetPasswordAsync(string newPassword, CancellationToken ct = default);
    
    /// <summary>How the current session signed in.</summary>
    IReadOnlyList<SignInIdentity> CurrentIdentities { get; }
    
    /// <summary>Every provider currently linked to the signed-in auth user, read from
    /// the server rather than the cached <see cref="CurrentIdentities"/>.</summary>
    Task<IReadOnlyList<LinkedIdentity>> GetLinkedIdentitiesAsync(CancellationToken ct = default);
    
    /// <summary>Link another provider to the same account. May raise
    /// <see cref="AuthStateChanged"/>.</summary>
    Task LinkIdentityAsync(OAuthProvider provider, CancellationToken ct = default);
    
    /// <summary>Unlink one identity, by its identity id (not its provider — two
    /// identities can share a provider).</summary>
    Task UnlinkIdentityAsync(string identityId, CancellationToken ct = default);

    /// <summary>
    /// Family-onboarding bootstrap: creates the family and the caller's first admin seat.
    /// The referral, marketing-consent and country answers are optional; <paramref name="onboardingAnswers"/>
    /// holds the other onboarding answers, kept with the account.
    /// </summary>
    Task CreateFamilyAsync(string familyName, string displayName, int seatsAllocated,
        string? referralSource = null, string? referralSourceDetail = null,
        bool? marketingConsent = null, string? country = null,
        IReadOnlyDictionary<string, object>? onboardingAnswers = null,
        CancellationToken ct = default);

    /// <summary>Generate a join code for <paramref name="role"/> and return it.</summary>
    Task<string> GenerateJoinCodeAsync(UserRole role, CancellationToken ct = default);

    /// <summary>Redeem a join code: creates an <c>app_user</c> in the code's family with the
    /// code's role.</summary>
    Task JoinFamilyAsync(string code, string displayName, CancellationToken ct = default);

    /// <summary>Create a family invitation for <paramref name="email"/>.</summary>
    Task<Guid> CreateInviteAsync(string email, UserRole role, CancellationToken ct = default);

    /// <summary>
    /// Takes the id that CreateInviteAsync returned.
    /// </summary>
    Task RevokeInviteAsync(Guid inviteId, CancellationToken ct = default);

    /// <summary>Accept an invitation: creates an <c>app_user</c> in the invite's family and
    /// marks the invite accepted. The caller must already be signed in;
    /// <paramref name="displayName"/> is the name they want shown to the family.</summary>
    Task AcceptInviteAsync(Guid inviteId, string displayName, CancellationToken ct = default);

    /// <summary>Fetch a pending invite by its delivered token.</summary>
    Task<FamilyInvite> GetInviteByTokenAsync(string token, CancellationToken ct = default);

    /// <summary>Accept a pending invite by its delivered token. Requires a session — sign in
    /// first.</summary>
    Task AcceptInviteByTokenAsync(string token, string displayName, CancellationToken ct = default);

    /// <summary>
    /// When this finishes, SignedOut fires and the shell empties its library list.
    /// </summary>
    Task SignOutAsync(CancellationToken ct = default);

    /// <summary>
    /// Unlink only the Apple identity from the account, leaving every other identity
    /// intact and the session alive.
    /// </summary>
    Task UnlinkAppleIdentityAsync(string identityId, CancellationToken ct = default);

    /// <summary>
    /// Deletes the account.
    /// </summary>
    Task DeleteAccountAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Call this first. The three AccountDelete methods below are the alternatives to
    /// DeleteAccountAsync, and this result says which of them are open.
    /// </summary>
    Task<AccountDeleteOptions> CheckAccountDeleteOptionsAsync(CancellationToken ct = default);

    Task AccountDeleteRetainMaterialAsync(CancellationToken ct = default);
    Task AccountDeleteUseDifferentAccountAsync(string email, CancellationToken ct = default);
    Task AccountDeleteAndKeepFamilyAsync(CancellationToken ct = default);

    /// <summary>
    /// For reactions meant only for sign-ins this device started, subscribe to
    /// InteractiveSignInCompleted instead.
    /// </summary>
    event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    /// <summary>
    /// Fires only when an interactive sign-in this device just initiated completed.
    /// </summary>
    event EventHandler<InteractiveSignInEventArgs>? InteractiveSignInCompleted;

    event EventHandler<SessionGoneShellTeardownRequestedEventArgs>?
        SessionGoneShellTeardownRequested;

    /// <summary>
    /// Fires when sign-out finishes.
    /// Subscribed by the shell so the library list empties.
    /// </summary>
    event EventHandler? SignedOut;
}

/// <summary>A session's JWT with the app user and family it acts for.</summary>
public sealed record AccessTokenSnapshot(string AccessToken, Guid UserId, Guid FamilyId);

/// <summary>
/// SignInWithOAuthAsync opens Apple through INativeAppleAuthenticator rather than the browser
/// sheet. That path must only run where its IsSupported is true.
/// </summary>
public enum OAuthProvider
{
    Google,
    Microsoft,
    Apple,
}
