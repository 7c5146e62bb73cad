namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// The native Apple ID controller that <c>SignInWithOAuthAsync(OAuthProvider.Apple)</c>
/// opens directly rather than using the browser sheet. A platform-free interface,
/// implemented in each platform's own code where the platform supports it.
/// </summary>
public interface INativeAppleAuthenticator
{
    /// <summary>True only where a real implementation exists; <see cref="AuthenticateAsync"/>
    /// must not be reached where this is false.</summary>
    bool IsSupported { get; }

    /// <summary>Runs the native Apple sign-in with <paramref name="hashedNonce"/> in the
    /// request and returns the resulting credential.</summary>
    Task<NativeAppleCredential> AuthenticateAsync(string hashedNonce, CancellationToken ct = default);
}
