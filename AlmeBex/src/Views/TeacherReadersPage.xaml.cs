/*
 * Code-behind for a page of reader grants and invites: it resolves its view model from the app's
 * service container, loads it when the page is navigated to, and routes button clicks to it. Each
 * click handler reads its item from the sender's Tag, so the bound controls must carry a
 * GrantedReaderItem or TeacherInviteItem there. Decline and take-back actions go through a
 * confirmation dialog and reach the view model only when its primary button is chosen. The caption
 * handler shows text in a dialog and can copy it to the clipboard.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class TeacherReadersPage
{
    /// <summary>
    /// Resolved once in the constructor and shared by every handler below.
    /// </summary>
    private readonly TeacherReadersViewModel _vm;

    public TeacherReadersPage()
    {
        this.InitializeComponent();
        // GetRequiredService throws if the view model isn't registered, so the page can't be built
        // without it.
        _vm = App.Services.GetRequiredService<TeacherReadersViewModel>();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Runs each time the page is navigated to, so coming back to it reloads the data.
        await _vm.LoadAsync();
    }

    private void OnOpenReportsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The readers' reports open in this page's frame.
        // By route, so this page doesn't depend on the portfolio page's type.
        if (Frame is { } frame)
            _ = new Uno.Extensions.Navigation.FrameNavigator(frame).NavigateRouteAsync(this, "ReadingPortfolio");
    }

    private async void OnCaptionClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The dialog opens only for an item whose caption may be opened and has visible text; a
        // blank or whitespace-only caption makes the click do nothing.
        if (sender is Microsoft.UI.Xaml.FrameworkElement { Tag: AlmeBex.ViewModels.GrantedReaderItem g } &&
            g.CanOpenCaption && !string.IsNullOrWhiteSpace(g.CaptionText))
        {
            // A read-only TextBox rather than plain text lets the reader select part of the
            // caption.
            var box = new Microsoft.UI.Xaml.Controls.TextBox
            {
                Text = g.CaptionText,
                IsReadOnly = true,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                AcceptsReturn = true,
                MinWidth = 480,
                MinHeight = 180
            };
            var result = await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = g.ScopePhrase,
                Content = box,
                PrimaryButtonText = "Copy",
                CloseButtonText = "Close",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary
            }.ShowAsync();

            // Copy is the default button, so pressing Enter copies the caption.
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(g.CaptionText);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            }
        }
    }

    private async void OnDeclineClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // An empty InviteId identifies no invite, so such a click is ignored.
        if (sender is Microsoft.UI.Xaml.FrameworkElement { Tag: TeacherInviteItem item } && item.InviteId != Guid.Empty)
        {
            // Cancel is the default button, so pressing Enter doesn't decline by accident.
            var result = await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = "Decline this invite?",
                Content = $"The teacher will be notified that you declined, and you can accept a different code instead.",
                PrimaryButtonText = "Decline",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
            }.ShowAsync();

            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                await _vm.DeclineInviteAsync(item.InviteId);
            }
        }
    }

    private async void OnWithdrawClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.FrameworkElement { Tag: TeacherInviteItem item } && item.InviteId != Guid.Empty)
        {
            var result = await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = "Take back this invite?",
                Content = "The accept code for this invite will stop working.",
                PrimaryButtonText = "Take it back",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
            }.ShowAsync();

            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                // As with decline, the view model is called only after the primary button confirms
                // it.
                await _vm.RemoveInviteAsync(item.InviteId);
            }
        }
    }
}
