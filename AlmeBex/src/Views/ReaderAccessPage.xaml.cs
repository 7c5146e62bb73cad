/*
 * Backs the reader access page: the constructor takes the view model from the app's service
 * provider, and each navigation to the page reloads it. Each of the three button handlers reads
 * the clicked ReaderTeacherItem from the button's Tag. It asks for confirmation in a ContentDialog
 * and passes the item to the matching view model call only if the primary button was chosen.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>
/// Reader Access page. Shows every teacher who has invited this account, displays
/// the resolved access tier + expiry per grant, and lets the reader decline a pending invite,
/// withdraw a request or revoke an accepted one. The accept action lives in <c>InviteAcceptPage</c> (deep-link handler).
/// </summary>
public sealed partial class ReaderAccessPage : Page
{
    private readonly ReaderAccessViewModel _vm;

    public ReaderAccessPage()
    {
        // GetRequiredService throws if ReaderAccessViewModel is not registered, so a missing
        // registration fails here, at page construction.
        _vm = App.Services.GetRequiredService<ReaderAccessViewModel>();
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Runs on every navigation to the page, so returning to it refetches the grants;
        // ConfigureAwait(true) keeps the continuation on the UI thread.
        await _vm.LoadAsync().ConfigureAwait(true);
    }

    private async void OnDeclineClick(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button whose Tag holds a ReaderTeacherItem are
        // ignored.
        if (sender is not Button { Tag: ReaderTeacherItem item })
        {
            return;
        }

        // XamlRoot ties the dialog to this page's window; DefaultButton Close makes Enter cancel
        // rather than decline.
        ContentDialog dlg = new()
        {
            Title = "Decline invite",
            Content = $"Decline {item.DisplayName}'s invite? You can come back to this later if they invite you again.",
            PrimaryButtonText = "Decline",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };

        // Both Cancel and a dismissal without a button (None) stop here, so nothing changes unless
        // Decline was pressed.
        if (await dlg.ShowAsync().AsTask().ConfigureAwait(true) != ContentDialogResult.Primary)
        {
            return;
        }

        await _vm.DeclineAsync(item).ConfigureAwait(true);
    }

    private async void OnWithdrawClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ReaderTeacherItem item })
        {
            return;
        }

        // Same confirm-then-act flow as decline, for a pending request.
        ContentDialog dlg = new()
        {
            Title = "Withdraw request",
            Content = $"Withdraw your access request to {item.DisplayName}? They won't see this anymore.",
            PrimaryButtonText = "Withdraw",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };

        if (await dlg.ShowAsync().AsTask().ConfigureAwait(true) != ContentDialogResult.Primary)
        {
            return;
        }

        await _vm.WithdrawAsync(item).ConfigureAwait(true);
    }

    private async void OnRevokeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ReaderTeacherItem item })
        {
            return;
        }

        ContentDialog dlg = new()
        {
            Title = "Remove access",
            Content = $"Remove {item.DisplayName}'s access to your progress? This doesn't clear their previous reviews.",
            PrimaryButtonText = "Remove access",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };

        if (await dlg.ShowAsync().AsTask().ConfigureAwait(true) != ContentDialogResult.Primary)
        {
            return;
        }

        // Reached only after "Remove access" is pressed in the dialog.
        await _vm.RevokeAsync(item).ConfigureAwait(true);
    }
}
