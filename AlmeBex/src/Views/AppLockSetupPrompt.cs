/*
 * Offers a child's profile an app lock and then collects and commits the PIN. MaybeShowAsync goes
 * on only when the lock service reports NotConfigured, the signed-in role is Student and no marker
 * file exists in the config folder. Accepting the offer hands off to ConfirmAndEnableAsync. That
 * method first shows a nudge if Windows Hello is unavailable, then shows a PIN dialog whose Save
 * handler validates the PIN and calls CommitPinAndEnable.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Security;

namespace AlmeBex.Views;

/// <summary>
/// Owns the one-time-nudge + commit UX for enabling App Lock, so every entry point
/// presents an identical flow.
/// </summary>
public static class AppLockSetupPrompt
{
    /// <summary>
    /// The first-run offer on a child's profile: once per device, while no lock is set up, asks
    /// whether to set a PIN now.
    /// </summary>
    public static async Task MaybeShowAsync(XamlRoot xamlRoot, ILogger logger)
    {
        var appLock = App.Services.GetService<IAppLockService>();
        var offered = Path.Combine(AlmeBex.Core.LocalPaths.Config, "app-lock-offered");
        // The property pattern also fails for a null service, so a missing IAppLockService or auth
        // service ends the method before anything is shown.
        if (appLock is not { State: AppLockState.NotConfigured }
            || App.Services.GetService<IAuthService>()?.CurrentRole != UserRole.Student
            || File.Exists(offered))
            return;

        Directory.CreateDirectory(AlmeBex.Core.LocalPaths.Config);
        // The marker is written before the dialog appears, so "Not now" or dismissing still uses
        // up the one offer. Only the file's existence is checked, never its timestamp.
        await File.WriteAllTextAsync(offered, DateTimeOffset.UtcNow.ToString("O"));
        logger.LogInformation("Offering app lock on a child's profile");
        var offer = new ContentDialog
        {
            Title = "Who's this for?",
            Content = "This looks like a child's profile. Set a PIN so only a grown-up can leave it or change settings? You can also do this later in Settings.",
            PrimaryButtonText = "Set a PIN",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // Reaching this line means the guard above proved appLock non-null with State
        // NotConfigured.
        if (await offer.ShowAsync() == ContentDialogResult.Primary)
            await ConfirmAndEnableAsync(appLock, xamlRoot);
    }

    // The PIN is validated and committed from the Save button, so an invalid or
    // mismatched PIN keeps the dialog open with an error instead of closing it.
    public static async Task ConfirmAndEnableAsync(IAppLockService appLock, XamlRoot xamlRoot)
    {
        // One result drives two things: whether the backup-PIN nudge appears and whether the
        // Windows Hello toggle can be changed.
        var biometricAvailable = await appLock.IsBiometricAvailableAsync();
        if (!biometricAvailable)
        {
            // Nudge only: the user can still proceed with a PIN.
            var nudge = new ContentDialog
            {
                Title = "Set a backup PIN",
                Content = "If you forget this code, past decisions will be locked. You can turn off the PIN backup or set up Windows Hello again at any time from this screen.",
                PrimaryButtonText = "OK",
                SecondaryButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot,
            };
            // Cancel or any other dismissal returns before the PIN dialog is built.
            if (await nudge.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        var newPin = new PasswordBox { PlaceholderText = "New PIN (at least 4 digits)" };
        var confirmPin = new PasswordBox { PlaceholderText = "Confirm PIN" };
        var error = new TextBlock
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorCriticalBrush"],
            Visibility = Visibility.Collapsed,
        };

        // When Hello is unavailable the switch is disabled and keeps its default off state, so
        // CommitPinAndEnable receives false.
        var biometric = new ToggleSwitch
        {
            Header = "Unlock with Windows Hello",
            OnContent = "On",
            OffContent = "Off",
            IsEnabled = biometricAvailable,
        };

        var dialog = new ContentDialog
        {
            Title = "Set an app lock PIN",
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Your PIN is the backup way to unlock AlmeBex. Choose something you will remember — because it replaces the password that protects cloud access, all past decisions need it after changing devices.",
                        TextWrapping = TextWrapping.WrapWholeWords,
                    },
                    newPin,
                    confirmPin,
                    error,
                    biometric,
                },
            },
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // A null Password becomes empty, which then fails the length check.
            var pin = newPin.Password ?? string.Empty;
            // For example, "123" fails on length, "12a4" fails on the non-digit, and "0000"
            // passes.
            if (pin.Length < 4 || !pin.All(char.IsDigit))
            {
                error.Text = "The PIN must be at least 4 digits.";
                error.Visibility = Visibility.Visible;
                // Cancelling the primary click keeps the dialog open with the message. A later
                // failing attempt overwrites the same text.
                args.Cancel = true;
                return;
            }

            // The match is checked only after the format passes, so a malformed PIN reports the
            // format error first.
            if (pin != confirmPin.Password)
            {
                error.Text = "The PINs don't match.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // The commit happens inside the handler, before the dialog closes. Cancel never
            // reaches it.
            appLock.CommitPinAndEnable(pin, biometric.IsOn);
        };

        // The dialog's result is ignored because the Save handler already did the work.
        await dialog.ShowAsync();
    }
}
