namespace AlmeBex.Core.Security;

/// <summary>Device biometrics (Touch ID / Face ID) for unlocking the app.</summary>
public interface IBiometricAuthenticator
{
    Task<BiometricResult> AuthenticateAsync(string reason, CancellationToken ct);
}

/// <param name="Error">Why it failed, for the user; null on success.</param>
public sealed record BiometricResult(bool Succeeded, string? Error);
