/*
 * Shows an inbox of edit requests by loading them through a view model from the app's service
 * container whenever the page is navigated to. Each click handler reads the item bound to the
 * clicked button's Tag and passes it to the matching view model command. Page and book requests
 * can be approved or rejected, and the user's own requests can be withdrawn.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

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
        // GetRequiredService throws if the view model type was never registered, so the page
        // cannot be built without it.
        _vm = App.Services.GetRequiredService<EditRequestInboxViewModel>();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The list reloads on every navigation to the page, not just the first.
        await _vm.LoadAsync();
    }

    private async void OnApproveClick(object sender, RoutedEventArgs e)
    {
        // If the sender is not a Button or its Tag is null or another type, the click is ignored
        // and no command runs.
        if (sender is Button btn && btn.Tag is AlmeBex.Core.CloudBackend.Models.PageEditRequest comment)
            await _vm.ApproveCommand.ExecuteAsync(comment);
    }

    private async void OnRejectClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is AlmeBex.Core.CloudBackend.Models.PageEditRequest comment)
            await _vm.RejectCommand.ExecuteAsync(comment);
    }

    private async void OnApproveBookClick(object sender, RoutedEventArgs e)
    {
        // Book requests use their own item type, so a page request's Tag never reaches the book
        // commands.
        if (sender is Button btn && btn.Tag is BookEditRequestItem request)
            await _vm.ApproveBookCommand.ExecuteAsync(request);
    }

    private async void OnRejectBookClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is BookEditRequestItem request)
            await _vm.RejectBookCommand.ExecuteAsync(request);
    }

    /// <summary>
    /// Withdraw acts only on the user's own requests.
    /// </summary>
    private async void OnWithdrawClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is MyEditRequestItem mine)
            await _vm.WithdrawMineCommand.ExecuteAsync(mine);
    }
}
