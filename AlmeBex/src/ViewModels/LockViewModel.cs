using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Platforms.Attestation;
using AlmeBex.Core.Security;

namespace AlmeBex.ViewModels;

public partial class LockViewModel : ObservableObject
{
    private readonly IAppLockService _appLock;
    private readonly IAuthService _auth;
    private readonly ILogger<LockViewModel> _logger;

    [ObservableProperty] private string pin = string.Empty;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool biometricAvailable;
    [ObservableProperty] private bool showForgotPinHint;

    public event EventHandler? Unlocked;

    /// <summary>
    /// Biometric unlock stays hidden while the lock state is unreadable, even if the hardware
    /// reports it is available.
    /// </summary>
    public bool ShowBiometric => BiometricAvailable && !IsConfigUnreadable;

    // True when the lock-state record could not be read at all — the
    // device state is unknown. Distinct from a locked user: the only
    // sensible recovery is to sign out.
    public bool IsConfigUnreadable => _appLock.State == AppLockState.ConfigUnreadable;

    public bool ShowPinEntry => !IsConfigUnreadable;

    public bool CanSignOut => _auth != null;

    // Surfaces the signed-in account so the user can see which account is locked.
    public string? AccountName => _auth?.CurrentUser?.DisplayName;

    public string? AccountEmail => _auth?.CurrentEmail;

    public bool HasAccountName => !string.IsNullOrWhiteSpace(AccountName);

    public bool HasAccountEmail => !string.IsNullOrWhiteSpace(AccountEmail);

    /// <summary>
    /// Auth and logger are optional. Without auth, sign-out is disabled and the account name and
    /// email stay null.
    /// </summary>
    public LockViewModel(
        IAppLockService appLock,
        IAuthService auth = null,
        ILogger<LockViewModel> logger = null)
    {
        _appLock = appLock;
        _auth = auth;
        _logger = logger;
        BiometricAvailable = appLock.IsBiometricAvailable;
    }

    private void RaiseConfigStateChanged()
    {
        OnPropertyChanged(nameof(IsConfigUnreadable));
        OnPropertyChanged(nameof(ShowPinEntry));
        OnPropertyChanged(nameof(ShowBiometric));
        // These members are computed from _appLock.State, which raises no notification of its own,
        // so every change must be announced here.
        OnPropertyChanged(nameof(CanSignOut));
    }

    private void ShowBackOff(TimeSpan waiting)
    {
        // Rounds up with a floor of one, so a 0.2 s wait reads "1 seconds" and 2.1 s reads "3
        // seconds".
        ErrorMessage = $"Too many attempts. Try again in {Math.Max(1, (int)Math.Ceiling(waiting.TotalSeconds))} seconds.";
    }

    [RelayCommand]
    private void UnlockWithPin()
    {
        if (string.IsNullOrEmpty(Pin)) return;
        if (_appLock.TryUnlockWithPin(Pin))
        {
            ErrorMessage = null;
            Unlocked?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            var result = _appLock.LastUnlockResult;
            var remaining = result?.AttemptsRemaining ?? 0;
            // A missing result counts as locked, so the user is sent to sign out rather than shown
            // a count.
            var locked = !result.HasValue || result.Value.State == UnlockState.Locked || result.Value.LockedOut;
            // Advisory only when an attestation exists and is below Strong; a null attestation
            // gives the shorter hint.
            var advisory = _appLock.DeviceAttestation is { Tier: not AttestationTier.Strong };
            var hintText = advisory ? " Recovery codes or your account password work." : " Recovery codes work.";
            ErrorMessage = locked
                ? "Sign out and back in to reset your PIN."
                : remaining <= 1
                    ? "Last attempt. Sign out and back in to reset." + hintText
                    : $"{remaining} attempts remaining.";
            // With AttemptsRemaining 2 the hint shows and the text reads "2 attempts remaining". A
            // locked state never shows the hint.
            ShowForgotPinHint = remaining <= 2 && !locked;
        }
        // Cleared after every attempt that had input, whether it passed or failed.
        Pin = string.Empty;
    }

    /// <summary>
    /// ShowBiometric depends on BiometricAvailable, so the computed flags are re-raised with it.
    /// </summary>
    partial void OnBiometricAvailableChanged(bool value) => RaiseConfigStateChanged();

    [RelayCommand]
    private async Task TryAgainAsync()
    {
        // Re-attempt the config / account sync. If _appLock.State flips out
        // of ConfigUnreadable, the page leaves the ConfigUnreadable panel.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _appLock.SyncConfigAfterLastUserAsync();
            BiometricAvailable = _appLock.IsBiometricAvailable;
            // Raised explicitly because the sync can change State without changing
            // BiometricAvailable.
            RaiseConfigStateChanged();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UnlockWithBiometricAsync()
    {
        // Only shown when BiometricAvailable is true, but guard the API
        // directly so a future caller can't point us at an unreadable state.
        if (IsConfigUnreadable) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var outcome = await _appLock.TryUnlockWithBiometricAsync();
            switch (outcome)
            {
                case BiometricUnlockOutcome.Success:
                    Unlocked?.Invoke(this, EventArgs.Empty);
                    break;

                case BiometricUnlockOutcome.Cancelled:
                    // No scary message text. Stay on the page so the
                    // user can decide.
                    break;

                case BiometricUnlockOutcome.BackOff:
                    if (_appLock.TryGetBiometricBackOff(out var waiting))
                    {
                        ShowBackOff(waiting);
                    }
                    else
                    {
                        ErrorMessage = "Biometrics are temporarily locked. Use your PIN.";
                    }
                    break;

                case BiometricUnlockOutcome.Locked:
                    ErrorMessage = "Biometrics are locked out. Sign out and back in to reset your PIN.";
                    break;

                case BiometricUnlockOutcome.ConfigUnreadable:
                    ErrorMessage = "Can't read this device's lock state.";
                    BiometricAvailable = false;
                    // The setter only notifies on a change. This call also covers the case where
                    // BiometricAvailable was already false but State has moved.
                    RaiseConfigStateChanged();
                    break;

                case BiometricUnlockOutcome.Unavailable:
                    ErrorMessage = "Biometrics unavailable. Use your PIN.";
                    BiometricAvailable = false;
                    RaiseConfigStateChanged();
                    break;

                default:
                    ErrorMessage = "Biometrics unavailable. Use your PIN.";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception is reduced to the PIN fallback message; logging is skipped when no
            // logger was given.
            _logger?.LogError(ex, "Biometric unlock threw unexpectedly");
            ErrorMessage = "Biometrics unavailable. Use your PIN.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private async Task SignOutAsync()
    {
        // Defensive: the button is gated on CanSignOut, but a direct caller
        // must not reach a null _auth.
        if (_auth == null) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _auth.SignOutAsync();
        }
        catch
        {
            // Every failure gets the same message, and the page stays as it was.
            ErrorMessage = "Sign out failed. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
