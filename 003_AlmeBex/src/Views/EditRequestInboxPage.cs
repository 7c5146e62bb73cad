using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class EditRequestInboxPage : Page
{
    private readonly EditRequestInboxViewModel _vm;

    public EditRequestInboxPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on each navigation here, so the lists refresh whenever the page opens.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await _vm.LoadAsync();
    }

    private async void OnApproveClick(object sender, RoutedEventArgs e)
    {
        // Tag holds the row's bound item; clicks on rows of other types do nothing.
        if (sender is Button btn && btn.Tag is EditRequestCommentListItem comment)
            await _vm.ApproveAsync(comment);
    }

    private async void OnRejectClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is EditRequestCommentListItem comment)
            await _vm.RejectAsync(comment);
    }

    /// <summary>
    /// Book rows bind a different item type, hence separate handlers.
    /// </summary>
    private async void OnApproveBookClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is BookChangeRequestListItem request)
            await _vm.ApproveBookAsync(request);
    }

    private async void OnRejectBookClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is BookChangeRequestListItem request)
            await _vm.RejectBookAsync(request);
    }

    /// <summary>
    /// Withdraw acts only on comment items.
    /// </summary>
    private async void OnWithdrawClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is EditRequestCommentListItem comment)
            await _vm.WithdrawAsync(comment);
    }
}
