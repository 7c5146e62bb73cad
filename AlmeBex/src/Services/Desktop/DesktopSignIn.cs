// Stand-ins for the device sign-in features the desktop lacks: no fingerprint or face reader, no
// browser sheet that hands an OAuth callback back to the app, and no Apple ID controller. Each
// refuses, so sign-in goes by email and password or code.
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Security;

namespace AlmeBex.Services.Desktop;

public sealed class NoBiometricAuthenticator : IBiometricAuthenticator
{
    public Task<BiometricResult> AuthenticateAsync(string reason, CancellationToken ct) =>
        Task.FromResult(new BiometricResult(false, "This computer has no biometric reader."));
}

public sealed class RefusingOAuthAuthenticator : IOAuthAuthenticator
{
    public string RedirectUri => "almebex://auth-callback";

    public Task<Uri?> AuthenticateAsync(Uri authorizationUri, CancellationToken ct = default) =>
        throw new NotSupportedException("Sign-in through a browser is not available on this computer.");
}

public sealed class NoNativeAppleAuthenticator : INativeAppleAuthenticator
{
    public bool IsSupported => false;

    public Task<NativeAppleCredential> AuthenticateAsync(string hashedNonce, CancellationToken ct = default) =>
        throw new NotSupportedException("Sign in with Apple needs an Apple device.");
}
