using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives the sign-in flow as a two-step wizard: first the user enters their
/// email, then — based on whether they have a password — either enters a
/// one-time code or a password. Every code request, verification, sign-up and
/// sign-in is telemetered, since sign-in is the entry point of every session
/// and the most important journey to be able to debug in production.
/// </summary>
public partial class SignInViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly ILogger<SignInViewModel> _logger;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly IAppUpdateService _updates;
    private readonly DispatcherQueue _ui;

    /// <summary>
    /// Created on the first countdown and then reused; see StartCodeTimer.
    /// </summary>
    private DispatcherQueueTimer? _codeTimer;
    private readonly Stopwatch _codeClock = new();
    /// <summary>
    /// Null means no countdown is active; the next tick then stops the timer and resets the labels.
    /// </summary>
    private OneTimeCodeWindow? _codeWindow;
    private TimeSpan _codeWindowOpenedAt;

    [ObservableProperty] private string email = string.Empty;
    [ObservableProperty] private string otpCode = string.Empty;
    [ObservableProperty] private bool hasSentCode;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? infoMessage;

    /// <summary>True once the user has chosen to sign in with their password.</summary>
    [ObservableProperty] private bool usePassword;
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private string? emailError;

    /// <summary>True once the user has chosen to create an account instead of signing in.</summary>
    [ObservableProperty] private bool isSignUp;

    /// <summary>The name the user picks on the sign-up step.</summary>
    [ObservableProperty] private string username = string.Empty;

    /// <summary>Confirmation field captured during sign-up; must match Password.</summary>
    [ObservableProperty] private string confirmPassword = string.Empty;

    /// <summary>True once a reset code has been sent: the code and a new password replace the password.</summary>
    [ObservableProperty] private bool isResetConfirmStep;

    /// <summary>The emailed password reset code.</summary>
    [ObservableProperty] private string confirmationCode = string.Empty;

    /// <summary>Resend button label — shows "Resend" or "Resend in 47s".</summary>
    [ObservableProperty] private string resendCodeLabel = "Resend";

    /// <summary>True when Resend can be tapped — window elapsed or no window active.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTapResend))] private bool canResendCode = true;

    /// <summary>Expiry message under the code field — countdown or "Code expired. Resend to continue."</summary>
    [ObservableProperty] private string? codeExpiryMessage = "Code expires in 15:00";

    /// <summary>Whether the code is expired (drives expiry message colour).</summary>
    [ObservableProperty] private bool isCodeExpired;

    /// <summary>True while a sign-in with an outside provider waits: the waiting panel shows in place of the form.</summary>
    [ObservableProperty] private bool isCallbackScreen;

    /// <summary>The waiting panel's line naming the provider.</summary>
    [ObservableProperty] private string? callbackProviderMessage;

    /// <summary>True if Resend can be used — not busy and not in an active wall-clock throttle window.</summary>
    public bool CanTapResend => !IsBusy && CanResendCode;

    public bool IsNotBusy => !IsBusy;

    /// <summary>Password entry step — reached once the email has been confirmed.</summary>
    public bool ShowPasswordStep => UsePassword && !HasSentCode && !IsSignUp;

    /// <summary>Email entry step — the first step of both flows.</summary>
    public bool ShowEmailStep => !UsePassword && !HasSentCode && !IsSignUp;

    /// <summary>Sign-up step — chooses a password and accepts the terms.</summary>
    public bool ShowSignUpStep => IsSignUp;

    /// <summary>Code entry step — reached once a code has been sent.</summary>
    public bool ShowCodeStep => HasSentCode;

    /// <summary>
    /// Social sign-in is only offered on the first email step. Later
    /// steps are intentionally focused and short enough on phones that the
    /// buttons pushed the Continue action out of view.
    /// </summary>
    public bool ShowSsoOptions => ShowEmailStep;

    /// <summary>
    /// EmailError is left alone here; each command that validates the address resets it itself.
    /// </summary>
    private void ClearMessages()
    {
        ErrorMessage = null;
        InfoMessage = null;
    }

    /// <summary>
    /// The Show* properties are computed from UsePassword, HasSentCode and IsSignUp, so any change
    /// to those must raise all five. ShowCodeStep depends only on HasSentCode, so a sent code hides
    /// the email and password steps.
    /// </summary>
    private void RaiseStepVisibility()
    {
        OnPropertyChanged(nameof(ShowPasswordStep));
        OnPropertyChanged(nameof(ShowEmailStep));
        OnPropertyChanged(nameof(ShowSignUpStep));
        OnPropertyChanged(nameof(ShowCodeStep));
        OnPropertyChanged(nameof(ShowSsoOptions));
    }

    public SignInViewModel(
        IAuthService auth,
        ILogger<SignInViewModel> logger,
        IVelbelorTelemetry? telemetry = null,
        IAppUpdateService? updates = null)
    {
        _auth = auth;
        _logger = logger;
        // Missing optional services are replaced by null objects, so the rest of the class calls
        // them without null checks.
        _telemetry = telemetry ?? NullVelbelorTelemetry.Instance;
        _updates = updates ?? NullAppUpdateService.Instance;
        // GetForCurrentThread only returns a queue on a thread that has one, so the view model has
        // to be built on the UI thread. The countdown timer comes from this queue and ticks there,
        // where bound properties can be set.
        _ui = DispatcherQueue.GetForCurrentThread();
        // The stopwatch starts here and is never reset; a code window is handed the time since it
        // opened on this clock, which ignores changes to the device clock.
        _codeClock.Start();
    }

    /// <summary>
    /// Only the general error is cleared; EmailError stays until the next command that validates
    /// the address resets it.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        ErrorMessage = null;
    }

    partial void OnHasSentCodeChanged(bool value)
    {
        RaiseStepVisibility();
    }

    /// <summary>
    /// IsNotBusy and CanTapResend are computed and must be raised by hand here; CanResendCode
    /// raises CanTapResend through its attribute.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNotBusy));
        OnPropertyChanged(nameof(CanTapResend));
    }

    partial void OnUsePasswordChanged(bool value)
    {
        RaiseStepVisibility();
    }

    partial void OnIsSignUpChanged(bool value)
    {
        RaiseStepVisibility();
    }

    /// <summary>
    /// Resend locks at once, but the label reads "Resend" until the first tick replaces it with the
    /// remaining seconds, up to a second later.
    /// </summary>
    private void BeginCodeWindow(OneTimeCodeWindow window)
    {
        _codeWindow = window;
        _codeWindowOpenedAt = _codeClock.Elapsed;
        CanResendCode = false;
        ResendCodeLabel = "Resend";
        // The m\:ss format drops whole hours, so this reads correctly only for a TTL under 60
        // minutes; 15 minutes shows "15:00".
        CodeExpiryMessage = $"Code expires in {OneTimeCodeWindow.DefaultTtl:m\\:ss}";
        IsCodeExpired = false;
        StartCodeTimer();
    }

    private void ApplyThrottle(TimeSpan retryAfter)
    {
        // A throttle is modelled as a fresh window anchored now, so the same Tick logic counts
        // down the retry delay.
        _codeWindow = new OneTimeCodeWindow(DateTimeOffset.UtcNow, retryAfter, OneTimeCodeWindow.DefaultTtl);
        _codeWindowOpenedAt = _codeClock.Elapsed;
        CanResendCode = false;
        // Set at once rather than on the first tick. The ceiling keeps a fractional delay from
        // reading short: 29.5 s shows "Resend in 30s".
        ResendCodeLabel = $"Resend in {Math.Ceiling(retryAfter.TotalSeconds)}s";
        // The TTL is rounded up to whole minutes before ":00" is appended, so both 15 and 14.5
        // minutes give "15:00".
        CodeExpiryMessage = $"Expires in {Math.Ceiling(OneTimeCodeWindow.DefaultTtl.TotalMinutes)}:00";
        IsCodeExpired = false;
        StartCodeTimer();
    }

    private void StartCodeTimer()
    {
        // The timer is created and Tick is hooked only once, so repeated windows don't add a
        // second handler and tick twice a second.
        if (_codeTimer is null)
        {
            _codeTimer = _ui.CreateTimer();
            _codeTimer.Interval = TimeSpan.FromSeconds(1);
            _codeTimer.Tick += OnCodeTick;
        }

        // A running timer is left alone, so a window that starts mid-countdown doesn't reset its
        // one-second phase.
        if (!_codeTimer.IsRunning)
        {
            _codeTimer.Start();
        }
    }

    private void OnCodeTick(DispatcherQueueTimer sender, object args)
    {
        Tick();
    }

    /// <summary>
    /// Runs once a second on the UI thread and redraws both countdowns from the current window.
    /// </summary>
    private void Tick()
    {
        if (_codeWindow is null)
        {
            StopThrottle();
            return;
        }

        // Both remaining times are measured against one elapsed value, so resend and expiry agree
        // within a tick.
        var elapsed = _codeClock.Elapsed - _codeWindowOpenedAt;

        // Resend availability.
        var resendRemaining = _codeWindow.Value.ResendRemainingAt(elapsed);
        if (resendRemaining <= TimeSpan.Zero)
        {
            CanResendCode = true;
            ResendCodeLabel = "Resend";
        }
        else
        {
            CanResendCode = false;
            // Because of the ceiling, the label never shows "Resend in 0s" while resend is still
            // locked; 0.2 s left reads "Resend in 1s".
            ResendCodeLabel = $"Resend in {Math.Ceiling(resendRemaining.TotalSeconds)}s";
        }

        // Code expiry.
        var expiryRemaining = _codeWindow.Value.ExpiryRemainingAt(elapsed);
        if (expiryRemaining <= TimeSpan.Zero)
        {
            IsCodeExpired = true;
            CodeExpiryMessage = "Code expired. Resend to continue.";
        }
        else
        {
            IsCodeExpired = false;
            // 14 min 5 s remaining shows "Code expires in 14:05"; as in BeginCodeWindow, hours are
            // not shown.
            CodeExpiryMessage = $"Code expires in {expiryRemaining:m\\:ss}";
        }
    }

    /// <summary>
    /// Full reset: ticking stops, the window is dropped, and resend and expiry text go back to
    /// their idle values.
    /// </summary>
    private void StopThrottle()
    {
        if (_codeTimer is not null)
        {
            _codeTimer.Stop();
        }
        _codeWindow = null;
        CanResendCode = true;
        ResendCodeLabel = "Resend";
        CodeExpiryMessage = "Code expires in 15:00";
        IsCodeExpired = false;
    }

    /// <summary>
    /// Only pauses ticking. Unlike StopThrottle it keeps the window and the labels as last drawn,
    /// and because the stopwatch keeps running, time spent paused still counts against the window.
    /// </summary>
    public void StopCodeCountdown()
    {
        if (_codeTimer is not null)
        {
            _codeTimer.Stop();
        }
    }

    /// <summary>
    /// Walks back to the email step from where sign-in failed. Clearing the
    /// password and block notes stops a stale failure following the user too.
    /// </summary>
    [RelayCommand]
    private void ChangeEmail()
    {
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        OtpCode = string.Empty;
        ConfirmationCode = string.Empty;
        UsePassword = false;
        HasSentCode = false;
        IsSignUp = false;
        IsResetConfirmStep = false;
        // StopThrottle also unlocks Resend, so a countdown from the old address doesn't carry over
        // to a new one.
        StopThrottle();
        ClearMessages();
        RaiseStepVisibility();
    }

    /// <summary>
    /// Swaps the email step over to a password sign-in rather than parking
    /// users on the one-time-code path throughout the wizard. There is no
    /// requirement for them to mention passwords up front — once an email is
    /// entered the next step offers the password option.
    /// </summary>
    [RelayCommand]
    private void UsePasswordSignIn()
    {
        UsePassword = true;
        Password = string.Empty;
        ClearMessages();
        RaiseStepVisibility();
    }

    /// <summary>
    /// Swaps the password step back over to the one-time-code path, keeping
    /// the same email.
    /// </summary>
    [RelayCommand]
    private void UseCodeSignIn()
    {
        UsePassword = false;
        OtpCode = string.Empty;
        ClearMessages();
        RaiseStepVisibility();
    }

    /// <summary>Switches the email step over to account creation.</summary>
    [RelayCommand]
    private void StartSignUp()
    {
        IsSignUp = true;
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        ClearMessages();
        RaiseStepVisibility();
    }

    /// <summary>Switches the sign-up step back over to sign-in.</summary>
    [RelayCommand]
    private void BackToSignIn()
    {
        IsSignUp = false;
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        ClearMessages();
        RaiseStepVisibility();
    }

    /// <summary>
    /// Creates a password account. On success the user goes back to password sign-in on the same
    /// address instead of being signed in.
    /// </summary>
    [RelayCommand]
    private async Task SignUpAsync()
    {
        var email = (Email ?? string.Empty).Trim();
        EmailError = null;
        if (!Validators.IsEmailValid(email))
        {
            // When SuggestEmailDomainFix returns null, the hint repeats the trimmed address.
            EmailError = $"{Validators.EmailError} Try {Validators.SuggestEmailDomainFix(email) ?? email}.";
            // Writing the trimmed address back makes the field match what was validated. It also
            // fires OnEmailChanged, which clears ErrorMessage.
            Email = email;
            return;
        }

        if (!IsNewPasswordValid())
            return;

        IsBusy = true;
        ClearMessages();
        _telemetry.TrackEvent("auth_signup_requested");
        try
        {
            var result = await AuthResult.Of(() => _auth.SignUpWithPasswordAsync(email, Password));
            if (result.Succeeded)
            {
                // Confirmation on. The emailed code confirms the account and signs it in through
                // the code step, for this same email.
                _telemetry.TrackEvent("auth_signup_pending_confirmation");
                IsSignUp = false;
                // InfoMessage is set after ClearMessages ran, so it stays visible.
                HasSentCode = true;
                BeginCodeWindow(OneTimeCodeWindow.Sent(DateTimeOffset.UtcNow));
                Password = string.Empty;
                ConfirmPassword = string.Empty;
                InfoMessage = $"Account created. Enter the code we've sent to {email}.";
            }
            else
            {
                // "disabled" is true when either the error text or the code marks the account
                // disabled. Booleans are sent as "True" or "False".
                _telemetry.TrackEvent("auth_signup_failed", new()
                {
                    ["reason"] = result.Error ?? "unknown",
                    ["code"] = result.RateLimitCode ?? "none",
                    ["disabled"] = (AccountBlocked.IsDisabledReason(result.Error) || result.RateLimitCode == AccountBlocked.AccountDisabledCode).ToString(),
                    ["update_required"] = AppUpdateRequired.IsUpdateRequired(result.RateLimitCode).ToString()
                });
                // Update-required is checked before the block check, so a result that matches both
                // leads to the update prompt. The error text is set before awaiting so it stays
                // visible while the update flow runs.
                if (AppUpdateRequired.IsUpdateRequired(result.RateLimitCode))
                {
                    ErrorMessage = result.Error;
                    await _updates.RequireUpdateAsync($"auth_signup:{result.RateLimitCode}");
                    return;
                }
                if (AccountBlocked.IsBlockError(result))
                {
                    // The block dialog carries the message, so the inline error is cleared rather
                    // than shown twice.
                    ErrorMessage = null;
                    await AccountBlocked.ShowAsync(result.Error, result.RateLimitCode);
                    return;
                }
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error signing up");
            _telemetry.TrackEvent("auth_signup_failed", new() { ["reason"] = ex.GetType().Name });
            ErrorMessage = "Could not create the account. Please try again.";
        }
        finally
        {
            // Runs on every exit from the try, including the update and block returns, so the form
            // is never left disabled.
            IsBusy = false;
        }
    }

    /// <summary>The form's main button: creates the account on the sign-up step, else signs in with the password.</summary>
    [RelayCommand]
    private Task PrimaryActionAsync() => IsSignUp ? SignUpAsync() : SignInWithPasswordAsync();

    [RelayCommand]
    private async Task SignInWithPasswordAsync()
    {
        var email = (Email ?? string.Empty).Trim();
        EmailError = null;
        if (!Validators.IsEmailValid(email))
        {
            EmailError = $"{Validators.EmailError} Try {Validators.SuggestEmailDomainFix(email) ?? email}.";
            Email = email;
            return;
        }

        if (string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Enter your password to continue.";
            return;
        }

        IsBusy = true;
        ClearMessages();
        _telemetry.TrackEvent("auth_signin_requested", new() { ["method"] = "password" });
        try
        {
            var result = await AuthResult.Of(() => _auth.SignInWithPasswordAsync(email, Password));
            if (result.Succeeded)
            {
                _telemetry.TrackEvent("auth_signin_completed", new() { ["method"] = "password" });
            }
            else
            {
                _telemetry.TrackEvent("auth_signin_failed", new()
                {
                    ["method"] = "password",
                    ["reason"] = result.Error ?? "unknown",
                    ["code"] = result.RateLimitCode ?? "none",
                    ["disabled"] = (AccountBlocked.IsDisabledReason(result.Error) || result.RateLimitCode == AccountBlocked.AccountDisabledCode).ToString(),
                    ["update_required"] = AppUpdateRequired.IsUpdateRequired(result.RateLimitCode).ToString()
                });
                if (AppUpdateRequired.IsUpdateRequired(result.RateLimitCode))
                {
                    ErrorMessage = result.Error;
                    await _updates.RequireUpdateAsync($"auth_signin:{result.RateLimitCode}");
                    return;
                }
                if (AccountBlocked.IsBlockError(result))
                {
                    ErrorMessage = null;
                    await AccountBlocked.ShowAsync(result.Error, result.RateLimitCode);
                    return;
                }
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error signing in with password");
            _telemetry.TrackEvent("auth_signin_failed", new() { ["method"] = "password", ["reason"] = ex.GetType().Name });
            // Unlike the other commands, this shows the exception message, plus the inner
            // exception's message when there is one.
            ErrorMessage = ex.InnerException?.Message is { } inner
                ? $"Sign-in failed: {ex.Message} ({inner})"
                : $"Sign-in failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        await RequestCodeAsync(resend: false);
    }

    [RelayCommand]
    private async Task ResendCodeAsync()
    {
        await RequestCodeAsync(resend: true);
    }

    /// <summary>
    /// Shared by first send and resend; the flag only changes telemetry and the confirmation
    /// message.
    /// </summary>
    private async Task RequestCodeAsync(bool resend)
    {
        var email = (Email ?? string.Empty).Trim();
        EmailError = null;
        if (!Validators.IsEmailValid(email))
        {
            EmailError = $"{Validators.EmailError} Try {Validators.SuggestEmailDomainFix(email) ?? email}.";
            Email = email;
            return;
        }

        IsBusy = true;
        ClearMessages();
        _telemetry.TrackEvent("auth_code_requested", new() { ["resend"] = resend.ToString() });
        try
        {
            var result = await AuthResult.Of(() => _auth.SendSignInEmailAsync(email));
            if (result.Succeeded)
            {
                // A success without a window falls back to one starting now, so a countdown always
                // begins after a send.
                var window = result.Window ?? OneTimeCodeWindow.Sent(DateTimeOffset.UtcNow);
                _telemetry.TrackEvent("auth_code_sent", new()
                {
                    ["resend"] = resend.ToString(),
                    ["resend_in"] = window.ResendAvailableAt is { } avail
                        ? ((int)Math.Ceiling((avail - DateTimeOffset.UtcNow).TotalSeconds)).ToString()
                        : "0",
                    ["expires_in"] = window.ExpiresAt is { } exp
                        ? ((int)Math.Ceiling((exp - DateTimeOffset.UtcNow).TotalSeconds)).ToString()
                        : ((int)OneTimeCodeWindow.DefaultTtl.TotalSeconds).ToString()
                });
                // Only a resend gets a message; the first send is confirmed by the move to the
                // code step.
                InfoMessage = resend ? "New code sent. Check your email." : null;
                // Switches the view to the code step through OnHasSentCodeChanged.
                HasSentCode = true;
                BeginCodeWindow(window);
            }
            else if (OneTimeCodeWindow.IsThrottleCode(result.RateLimitCode) && result.Window is { } window)
            {
                _telemetry.TrackEvent("auth_code_throttled", new()
                {
                    ["resend"] = resend.ToString(),
                    ["throttle_until_in"] = window.ResendAvailableAt is { } throttleUntil
                        ? ((int)Math.Ceiling((throttleUntil - DateTimeOffset.UtcNow).TotalSeconds)).ToString()
                        : OneTimeCodeWindow.ResendPeriod.TotalSeconds.ToString("0")
                });
                // On the first send a throttle is only recorded: the user stays on the email step
                // and no countdown or message is shown.
                if (HasSentCode)
                {
                    ApplyThrottle(window.ResendRetryAfter);
                }
            }
            else if (!result.Succeeded)
            {
                _telemetry.TrackEvent("auth_code_failed", new()
                {
                    ["resend"] = resend.ToString(),
                    ["reason"] = result.Error ?? "unknown",
                    ["code"] = result.RateLimitCode ?? "none",
                    ["disabled"] = (AccountBlocked.IsDisabledReason(result.Error) || result.RateLimitCode == AccountBlocked.AccountDisabledCode).ToString(),
                    ["update_required"] = AppUpdateRequired.IsUpdateRequired(result.RateLimitCode).ToString()
                });
                if (AppUpdateRequired.IsUpdateRequired(result.RateLimitCode))
                {
                    ErrorMessage = result.Error;
                    await _updates.RequireUpdateAsync($"auth_code:{result.RateLimitCode}");
                    return;
                }
                if (AccountBlocked.IsBlockError(result))
                {
                    ErrorMessage = null;
                    await AccountBlocked.ShowAsync(result.Error, result.RateLimitCode);
                    return;
                }
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending sign-in code");
            _telemetry.TrackEvent("auth_code_failed", new() { ["resend"] = resend.ToString(), ["reason"] = ex.GetType().Name });
            ErrorMessage = "Could not send the code. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ForgotPasswordAsync()
    {
        var email = (Email ?? string.Empty).Trim();
        EmailError = null;
        if (!Validators.IsEmailValid(email))
        {
            EmailError = $"{Validators.EmailError} Try {Validators.SuggestEmailDomainFix(email) ?? email}.";
            Email = email;
            return;
        }

        IsBusy = true;
        ClearMessages();
        _telemetry.TrackEvent("auth_password_reset_requested");
        try
        {
            var result = await AuthResult.Of(() => _auth.SendPasswordResetAsync(email));
            if (result.Succeeded)
            {
                _telemetry.TrackEvent("auth_password_reset_sent");
                // The wording doesn't confirm whether the address has an account.
                InfoMessage = "If that email has an account, a reset code has been sent.";
                UsePassword = false;
                // Moves to the reset step, where the code and a new password replace the password.
                IsResetConfirmStep = true;
            }
            else
            {
                _telemetry.TrackEvent("auth_password_reset_failed", new()
                {
                    ["reason"] = result.Error ?? "unknown",
                    ["code"] = result.RateLimitCode ?? "none",
                    ["disabled"] = (AccountBlocked.IsDisabledReason(result.Error) || result.RateLimitCode == AccountBlocked.AccountDisabledCode).ToString(),
                    ["update_required"] = AppUpdateRequired.IsUpdateRequired(result.RateLimitCode).ToString()
                });
                if (AppUpdateRequired.IsUpdateRequired(result.RateLimitCode))
                {
                    ErrorMessage = result.Error;
                    await _updates.RequireUpdateAsync($"auth_password_reset:{result.RateLimitCode}");
                    return;
                }
                if (AccountBlocked.IsBlockError(result))
                {
                    ErrorMessage = null;
                    await AccountBlocked.ShowAsync(result.Error, result.RateLimitCode);
                    return;
                }
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending password reset");
            _telemetry.TrackEvent("auth_password_reset_failed", new() { ["reason"] = ex.GetType().Name });
            ErrorMessage = "Could not send the reset email. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Checks the new password and its confirmation; a failure is shown as the error.</summary>
    private bool IsNewPasswordValid()
    {
        // Length counts UTF-16 code units, so the minimum of 8 is in chars, not in characters as
        // the user sees them.
        if (string.IsNullOrEmpty(Password) || Password.Length < 8)
        {
            ErrorMessage = "Password must be at least 8 characters.";
            return false;
        }

        if (Password != ConfirmPassword)
        {
            ErrorMessage = "Passwords do not match.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Completes a password reset: the emailed code signs the account in, then the new password
    /// replaces the old one.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmResetAsync()
    {
        var email = (Email ?? string.Empty).Trim();
        var code = (ConfirmationCode ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(code))
        {
            ErrorMessage = "Enter the code we sent to your email.";
            return;
        }

        if (!IsNewPasswordValid())
            return;

        IsBusy = true;
        ClearMessages();
        try
        {
            var result = await AuthResult.Of(async () =>
            {
                await _auth.VerifySignInCodeAsync(email, code);
                await _auth.SetPasswordAsync(Password);
            });
            if (result.Succeeded)
            {
                _telemetry.TrackEvent("auth_password_reset_completed");
                IsResetConfirmStep = false;
            }
            else
            {
                _telemetry.TrackEvent("auth_password_reset_failed", new() { ["reason"] = result.Error ?? "unknown" });
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting password");
            _telemetry.TrackEvent("auth_password_reset_failed", new() { ["reason"] = ex.GetType().Name });
            ErrorMessage = "Could not reset the password. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Starts sign-in through the external browser. The shared auth service
    /// handles the hand-off/callback so this view model stays free of
    /// WebAuthenticator, bundle URLs and deep-link plumbing.
    /// </summary>
    [RelayCommand]
    private async Task SignInWithGoogleAsync()
    {
        await SignInWithOAuthAsync(OAuthProvider.Google, "Google");
    }

    /// <summary>Starts Microsoft sign-in through the external browser.</summary>
    [RelayCommand]
    private async Task SignInWithMicrosoftAsync()
    {
        await SignInWithOAuthAsync(OAuthProvider.Microsoft, "Microsoft");
    }

    /// <summary>Starts Apple sign-in through the external browser.</summary>
    [RelayCommand]
    private async Task SignInWithAppleAsync()
    {
        await SignInWithOAuthAsync(OAuthProvider.Apple, "Apple");
    }

    private async Task SignInWithOAuthAsync(OAuthProvider provider, string providerName)
    {
        // Nothing is validated first, since the typed email isn't passed to the provider.
        IsBusy = true;
        ClearMessages();
        // Lower-casing gives method values such as "google", alongside the "password" and "code"
        // values of the other paths.
        _telemetry.TrackEvent("auth_signin_requested", new() { ["method"] = providerName.ToLowerInvariant() });
        CallbackProviderMessage = $"Finish signing in with {providerName} in your browser.";
        IsCallbackScreen = true;
        try
        {
            var result = await AuthResult.Of(() => _auth.SignInWithOAuthAsync(provider));
            if (result.Succeeded)
            {
                _telemetry.TrackEvent("auth_signin_completed", new() { ["method"] = providerName.ToLowerInvariant() });
            }
            else
            {
                _telemetry.TrackEvent("auth_signin_failed", new()
                {
                    ["method"] = providerName.ToLowerInvariant(),
                    ["reason"] = result.Error ?? "unknown",
                    ["code"] = result.RateLimitCode ?? "none",
                    ["disabled"] = (AccountBlocked.IsDisabledReason(result.Error) || result.RateLimitCode == AccountBlocked.AccountDisabledCode).ToString(),
                    ["update_required"] = AppUpdateRequired.IsUpdateRequired(result.RateLimitCode).ToString()
                });
                if (AppUpdateRequired.IsUpdateRequired(result.RateLimitCode))
                {
                    ErrorMessage = result.Error;
                    await _updates.RequireUpdateAsync($"auth_oauth:{result.RateLimitCode}");
                    return;
                }
                if (AccountBlocked.IsBlockError(result))
                {
                    ErrorMessage = null;
                    await AccountBlocked.ShowAsync(result.Error, result.RateLimitCode);
                    return;
                }
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error signing in with " + providerName);
            _telemetry.TrackEvent("auth_signin_failed", new()
            {
                ["method"] = providerName.ToLowerInvariant(),
                ["reason"] = ex.GetType().Name
            });
            ErrorMessage = $"Could not sign in with {providerName}. Please try again.";
        }
        finally
        {
            IsCallbackScreen = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyCodeAsync()
    {
        var email = (Email ?? string.Empty).Trim();
        var code = (OtpCode ?? string.Empty).Trim();
        // The email isn't validated again here; it is sent trimmed, as typed on the earlier step.
        if (string.IsNullOrEmpty(code))
        {
            ErrorMessage = "Enter the code we sent to your email.";
            return;
        }

        IsBusy = true;
        ClearMessages();
        _telemetry.TrackEvent("auth_signin_requested", new() { ["method"] = "code" });
        try
        {
            var result = await AuthResult.Of(() => _auth.VerifySignInCodeAsync(email, code));
            if (result.Succeeded)
            {
                _telemetry.TrackEvent("auth_signin_completed", new() { ["method"] = "code" });
            }
            else
            {
                // A failed code check records only the method and the reason.
                _telemetry.TrackEvent("auth_signin_failed", new()
                {
                    ["method"] = "code",
                    ["reason"] = result.Error ?? "unknown"
                });
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error verifying sign-in code");
            _telemetry.TrackEvent("auth_signin_failed", new() { ["method"] = "code", ["reason"] = ex.GetType().Name });
            ErrorMessage = "Could not verify the code. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
