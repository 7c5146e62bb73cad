using AlmeBex.Core.Platforms.Attestation;

namespace AlmeBex.Core.Security;

/// <summary>The app's own lock screen.</summary>
public interface IAppLockService
{
    AppLockState State { get; }

    /// <summary>True once a PIN is set and the lock is on.</summary>
    bool AreEnabled { get; }
    Task<bool> AreEnabledAsync();

    bool IsBiometricAvailable { get; }
    Task<bool> IsBiometricAvailableAsync();
    Task<bool> CanUseBiometricsAsync();

    /// <summary>True where biometrics can unlock without a PIN behind them.</summary>
    bool IsBiometricsOnlyAvailable { get; }
    Task<bool> IsBiometricsOnlyAvailableAsync();

    /// <summary>The device's attestation, when the platform reports one.</summary>
    DeviceAttestation? DeviceAttestation { get; }

    /// <summary>The outcome of the last PIN attempt; null before any.</summary>
    UnlockResult? LastUnlockResult { get; }

    bool TryUnlockWithPin(string pin);
    Task<BiometricUnlockOutcome> TryUnlockWithBiometricAsync();
    bool TryGetBiometricBackOff(out TimeSpan waiting);

    /// <summary>Sets the PIN and turns the lock on.</summary>
    void CommitPinAndEnable(string pin, bool useBiometrics);

    /// <summary>Turns the lock off and forgets the PIN.</summary>
    void Disable();

    /// <summary>Reads the lock configuration again for the account that signed in last.</summary>
    Task SyncConfigAfterLastUserAsync();

    /// <summary>Raised when the lock is turned on or off.</summary>
    event Action? StateChanged;
}

public enum AppLockState
{
    NotConfigured,
    Locked,
    Unlocked,
    /// <summary>The lock configuration could not be read, so the device state is unknown.</summary>
    ConfigUnreadable,
}

public enum UnlockState
{
    Unlocked,
    WrongPin,
    Locked,
}

public readonly record struct UnlockResult(UnlockState State, int AttemptsRemaining, bool LockedOut);

public enum BiometricUnlockOutcome
{
    Success,
    Cancelled,
    BackOff,
    Locked,
    ConfigUnreadable,
    Unavailable,
}
