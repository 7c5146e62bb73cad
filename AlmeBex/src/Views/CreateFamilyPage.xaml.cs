/*
 * Code-behind for a page that takes its view model and logger from the app's service provider and
 * sends the user back to the welcome screen when the view model reports an expired session or an
 * existing registration. It also opens the privacy and terms links, moves to joining a family, and
 * runs sign-out behind a confirmation dialog. A cancellation token source serves only as a "page
 * has been left" flag. Every handler that navigates after an await or an event checks that flag
 * first, so nothing navigates away from a page that is already gone.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views;

public sealed partial class CreateFamilyPage : Page
{
    private readonly AlmeBex.ViewModels.CreateFamilyViewModel _vm;
    private readonly ILogger<CreateFamilyPage> _logger;
    /// <summary>
    /// Its token is never handed out. Only IsCancellationRequested is read, and it becomes true
    /// when the page unloads.
    /// </summary>
    private readonly CancellationTokenSource _leftPage = new();

    // Keeps a second sign-out prompt from opening while one is already on screen.
    private bool _signOutPromptOpen;

    public CreateFamilyPage()
    {
        _vm = DependencyInjection.CurrentApp.GetRequiredService<AlmeBex.ViewModels.CreateFamilyViewModel>();
        _logger = DependencyInjection.CurrentApp.GetRequiredService<ILoggerFactory>()
            .CreateLogger<CreateFamilyPage>();

        InitializeComponent();
        _vm.SessionExpired += OnSessionExpired;
        _vm.AlreadyRegistered += OnAlreadyRegistered;

        // Unsubscribing here stops later view-model events from reaching a page that has unloaded.
        // Cancelling marks the page as left for any prompt or handler still awaiting.
        Unloaded += (_, _) =>
        {
            _vm.SessionExpired -= OnSessionExpired;
            _vm.AlreadyRegistered -= OnAlreadyRegistered;
            _leftPage.Cancel();
            _leftPage.Dispose();
        };
    }

    // The session ended while this page is showing: return to the welcome screen.
    private async void OnSessionExpired(object? sender, EventArgs e)
    {
        if (!_leftPage.IsCancellationRequested)
            await this.GoToWelcome();
    }

    // The account turned out to be registered already: return to the welcome screen.
    private async void OnAlreadyRegistered(object? sender, EventArgs e)
    {
        if (_leftPage.IsCancellationRequested)
            return;

        await this.GoToWelcome();
    }

    private async void OnPrivacy(object? sender, RoutedEventArgs e)
    {
        try
        {
            // This page's class name is passed along with the link. An exception escaping an async
            // void handler can't be caught by any caller, so it is logged here with no dialog.
            await this.GoToSupport(AlmeBex.Core.Site.SiteLinks.Privacy, this.GetType().Name);
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogNoDialog(_logger, ex, "Privacy page failed to open");
        }
    }

    private async void OnTerms(object? sender, RoutedEventArgs e)
    {
        try
        {
            await this.GoToSupport(AlmeBex.Core.Site.SiteLinks.Terms, this.GetType().Name);
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogNoDialog(_logger, ex, "Terms page failed to open");
        }
    }

    private void OnGoToJoinFamily(object? sender, RoutedEventArgs e) => this.GoToJoinFamily();

    private async void OnSignOut(object? sender, RoutedEventArgs e)
    {
        await ConfirmSignOutAsync(AlmeBex.Core.Onboarding.CreateFamilySignOutSource.SignOutLink);
    }

    /// <summary>
    /// Sign-out offered from the duplicate-registration warning.
    /// </summary>
    private async void OnDuplicateWarningSignOut(object? sender, RoutedEventArgs e)
    {
        await ConfirmSignOutAsync(AlmeBex.Core.Onboarding.CreateFamilySignOutSource.DuplicateWarning);
    }

    /// <summary>
    /// Asks the user to confirm, then clears this device's offline data and returns to the
    /// welcome screen. Nothing happens unless the user confirms.
    /// </summary>
    private async Task ConfirmSignOutAsync(AlmeBex.Core.Onboarding.CreateFamilySignOutSource source)
    {
        // Handlers run on the UI thread, so this check and the assignment below can't interleave.
        // The flag is set before the first await.
        if (_signOutPromptOpen)
            return;
        _signOutPromptOpen = true;

        var messages = new List<string>
        {
            "Sign out? Your offline reading data for this device will be cleared. " +
            "You can sign back in at any time."
        };

        var confirmed = false;
        try
        {
            var dialogResult = await DialogHelper.ShowAsync(
                messages,
                this.XamlRoot,
                primaryButtonText: "Sign out",
                defaultButton: ContentDialogButton.Primary,
                closeCurrent: true);
            // Only the primary button confirms. Closing the dialog any other way leaves confirmed
            // false.
            confirmed = dialogResult == ContentDialogResult.Primary;
        }
        finally
        {
            // Resetting the flag in finally lets a later prompt open even if the dialog throws.
            // That exception still propagates to the calling handler.
            _signOutPromptOpen = false;
        }
        // The page can unload while the dialog is open, so the flag is checked again after the
        // await.
        if (!confirmed || _leftPage.IsCancellationRequested)
            return; // unconfirmed, dismissed or page already left: no action

        try
        {
            // Navigation happens only after sign-out completes. If sign-out throws, the user stays
            // on this page and the failure is only logged.
            await ((App)Application.Current).SignOutAsync();
            await this.GoToWelcome();
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogNoDialog(_logger, ex, "Sign-out cleanup failed");
        }
    }
}
