using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class AskJasPage : Page
{
    /// <summary>
    /// Resolved when the page is built; throws if the app or its service registration is not in
    /// place.
    /// </summary>
    private readonly AskJasViewModel _vm = (Application.Current as AppBase)?.Services.GetRequiredService<AskJasViewModel>()
        ?? throw new InvalidOperationException("AskJasViewModel not registered.");
    private readonly ScreenWakeLockScope _wakeLock = new((Application.Current as AppBase)?.Services.GetRequiredService<IAppSettingsService>()
        ?? throw new InvalidOperationException("App settings service not registered."));

    public AskJasPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Subscribe before loading, so a plan raised while loading still gets a dialog. The
        // handler is removed again when navigating away.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        _wakeLock.Begin();
        // Conversations are loaded before the display is prepared.
        await _vm.EnsureConversationsLoadedAsync();
        await _vm.PrepareForDisplayAsync();
    }

    private async void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AskJasViewModel.LibraryActionPlan) || _vm.LibraryActionPlan is null)
        {
            return;
        }

        // Keep a local copy before clearing. If clearing raises another change, the null check
        // above returns early, so only one dialog opens per plan.
        var plan = _vm.LibraryActionPlan;
        _vm.ClearLibraryActionPlan();

        // A ContentDialog needs the page's XamlRoot before it can be shown.
        var dialog = new LibraryActionConfirmationDialog(plan)
        {
            XamlRoot = XamlRoot
        };

        // The plan is always settled: confirmed on the primary button, cancelled on any other
        // result.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await _vm.ConfirmLibraryActionPlanAsync(plan);
        }
        else
        {
            await _vm.CancelLibraryActionPlanAsync(plan);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Without removing the handler, a plan set after leaving would open a dialog on a page
        // that is no longer shown.
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _wakeLock.End();
    }

    private async void OnReportReplyClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasConversationItem item })
        {
            return;
        }

        await ReportReplyDialog.ShowAsync(item, _vm, XamlRoot);
    }

    private async void OnOpenConversationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasConversationItem item })
        {
            return;
        }

        await _vm.SelectConversationAsync(item.Id);
    }

    private async void OnRenameConversationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasConversationItem item })
        {
            return;
        }

        var inputBox = new TextBox
        {
            Text = item.Title,
            PlaceholderText = "Q&A title",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var dialog = new ContentDialog
        {
            Title = "Rename Q&A",
            Content = inputBox,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        await _vm.RenameConversationAsync(item.Id, inputBox.Text);
    }

    private async void OnDeleteConversationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasConversationItem item })
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Delete Q&A",
            Content = $"Delete \"{item.Title}\"? This action cannot be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        // Close is the default button, so pressing Enter cancels the deletion rather than
        // confirming it.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        await _vm.DeleteConversationAsync(item.Id);
    }

    private async void OnOpenAttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasAttachedFileItem item })
        {
            return;
        }

        await _vm.OpenAttachmentAsync(item.Id);
    }

    private async void OnSaveAttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasAttachedFileItem item })
        {
            return;
        }

        await _vm.SaveAttachmentCopyAsync(item.Id);
    }

    private void OnRemoveAttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasAttachedFileItem item })
        {
            return;
        }

        _vm.RemoveAttachment(item.Id);
    }

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }

        // Enter only sends while the input box has focus.
        if (InputTextBox.FocusState == FocusState.Unfocused)
        {
            return;
        }

        if (_vm.SendCommand.CanExecute(null))
        {
            _vm.SendCommand.Execute(null);
            // Enter is marked handled only when a send happened. Otherwise it keeps its default
            // handling.
            e.Handled = true;
        }
    }

}
