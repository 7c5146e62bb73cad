using System.Security.Cryptography;
using System.Text;
using AlmeBex.Core.Platforms.Attestation;
using AlmeBex.Core.Security;

namespace AlmeBex.Services.Desktop;

/// <summary>
/// The app lock on a computer: a PIN, kept as a salted hash in the secret store. A configured lock
/// starts each launch locked; five wrong PINs in a row lock the PIN out until the app restarts.
/// There are no biometrics here unless the authenticator offers them.
/// </summary>
public sealed class DesktopAppLockService(ISecretStore store, IBiometricAuthenticator biometrics) : IAppLockService
{
    private const string PinKey = "app-lock.pin";
    private const int MaxAttempts = 5;
    private int _attemptsLeft = MaxAttempts;
    private bool _unlocked;

    public AppLockState State => Stored() switch
    {
        null => AppLockState.NotConfigured,
        "" => AppLockState.ConfigUnreadable,
        _ => _unlocked ? AppLockState.Unlocked : AppLockState.Locked,
    };

    public bool AreEnabled => State is not AppLockState.NotConfigured;

    public Task<bool> AreEnabledAsync() => Task.FromResult(AreEnabled);

    public bool IsBiometricAvailable => biometrics is not NoBiometricAuthenticator;

    public Task<bool> IsBiometricAvailableAsync() => Task.FromResult(IsBiometricAvailable);

    public Task<bool> CanUseBiometricsAsync() => Task.FromResult(IsBiometricAvailable && AreEnabled);

    public bool IsBiometricsOnlyAvailable => false;

    public Task<bool> IsBiometricsOnlyAvailableAsync() => Task.FromResult(false);

    public DeviceAttestation? DeviceAttestation => null;

    public UnlockResult? LastUnlockResult { get; private set; }

    public event Action? StateChanged;

    public bool TryUnlockWithPin(string pin)
    {
        if (Stored() is not { Length: > 0 } stored || _attemptsLeft == 0)
        {
            LastUnlockResult = new(UnlockState.Locked, 0, true);
            return false;
        }
        var parts = stored.Split(':');
        if (CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[1]), Hash(pin, Convert.FromHexString(parts[0]))))
        {
            _attemptsLeft = MaxAttempts;
            _unlocked = true;
            LastUnlockResult = new(UnlockState.Unlocked, MaxAttempts, false);
            StateChanged?.Invoke();
            return true;
        }
        _attemptsLeft--;
        LastUnlockResult = new(_attemptsLeft == 0 ? UnlockState.Locked : UnlockState.WrongPin, _attemptsLeft, _attemptsLeft == 0);
        return false;
    }

    public async Task<BiometricUnlockOutcome> TryUnlockWithBiometricAsync()
    {
        if (!IsBiometricAvailable || !AreEnabled) return BiometricUnlockOutcome.Unavailable;
        var result = await biometrics.AuthenticateAsync("Unlock AlmeBex", CancellationToken.None);
        if (!result.Succeeded) return BiometricUnlockOutcome.Cancelled;
        _unlocked = true;
        StateChanged?.Invoke();
        return BiometricUnlockOutcome.Success;
    }

    public bool TryGetBiometricBackOff(out TimeSpan waiting)
    {
        waiting = TimeSpan.Zero;
        return false;
    }

    public void CommitPinAndEnable(string pin, bool useBiometrics)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        store.Set(PinKey, $"{Convert.ToHexString(salt)}:{Convert.ToHexString(Hash(pin, salt))}");
        _unlocked = true;
        _attemptsLeft = MaxAttempts;
        StateChanged?.Invoke();
    }

    public void Disable()
    {
        store.Remove(PinKey);
        StateChanged?.Invoke();
    }

    /// <summary>The lock's setting lives on this device only, so there is nothing to bring in from the account.</summary>
    public Task SyncConfigAfterLastUserAsync() => Task.CompletedTask;

    /// <summary>Null when no PIN is set; empty when the stored value can't be read as one.</summary>
    private string? Stored() => store.Get(PinKey) is { } value ? (value.Split(':') is [{ Length: 32 }, { Length: 64 }] ? value : "") : null;

    private static byte[] Hash(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, 100_000, HashAlgorithmName.SHA256, 32);
}
