/*
 * Hosts the Ask Jas chat screen, forwarding clicks, keys and dialog answers to a view model taken
 * from the app's service provider. Navigating to the page subscribes to view-model changes,
 * acquires a wake-lock scope and loads history; navigating away undoes the subscription and the
 * acquire, so the two must stay paired. A plan placed in PendingPlan is taken once, shown in a
 * confirmation dialog, then confirmed or cancelled. Conversation rename and delete ask the user
 * first, and attachments can be opened, copied elsewhere or removed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using AlmeBex.Services;
using AlmeBex.ViewModels;
using AlmeBex.Core.CloudBackend.Moderation;

namespace AlmeBex.Views;

public sealed partial class AskJasPage : Page
{
    /// <summary>
    /// Resolved when the page is constructed; if the current application is not an AppBase the null
    /// falls through to the throw, so the page cannot be built.
    /// </summary>
    private readonly AskJasViewModel _vm = (Application.Current as AppBase)?.Services.GetRequiredService<AskJasViewModel>()
        ?? throw new InvalidOperationException("AskJasViewModel not registered.");
    /// <summary>
    /// Gets the same service provider and fails the same way when the application is not an
    /// AppBase.
    /// </summary>
    private readonly ScreenWakeLockScope _wakeLock = new((Application.Current as AppBase)?.Services
        ?? throw new InvalidOperationException("App settings service not registered."));

    public AskJasPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Subscribes before loading history, so a plan posted while history loads is still
        // handled.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        _wakeLock.Acquire();
        await _vm.LoadHistoryAsync();
    }

    private async void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AskJasViewModel.PendingPlan) || _vm.PendingPlan is null)
        {
            return;
        }

        var plan = _vm.PendingPlan;
        // Clearing first raises PropertyChanged again, which returns at the null check above, and
        // keeps the same plan from being shown in a second dialog.
        _vm.PendingPlan = null;

        var result = await ProcessBooksPrompt.ConfirmAsync(plan, XamlRoot);
        // Only the primary button confirms; closing the dialog any other way cancels the plan.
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
        // Each OnNavigatedTo adds one handler, so removing it here keeps a revisited page from
        // handling each plan more than once.
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _wakeLock.Release();
    }

    private async void OnReportReplyClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: JasChatBubble bubble })
        {
            return;
        }

        // The messages before the reply go with it as its context.
        var context = _vm.Messages.TakeWhile(m => m != bubble).Select(m => new AiReportContextTurn(!m.IsUser, m.Text)).ToList();
        // For messages [user A, Jas B, user C, Jas D] with D clicked, the context is (false, A),
        // (true, B), (false, C); the flag is true for Jas turns.
        await ReportAiContentDialog.ShowAsync(
            App.Services.GetRequiredService<IAiContentReportService>(), AiReportSurface.Assistant, bubble.Text, context, XamlRoot);
    }

    private async void OnOpenConversationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasConversationItem item })
        {
            return;
        }

        await _vm.SelectConversationAsync(item.ConversationId);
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

        // The text is passed exactly as typed, even when empty.
        await _vm.RenameConversationAsync(item.ConversationId, inputBox.Text);
    }

    private async void OnDeleteConversationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasConversationItem item })
        {
            return;
        }

        // Cancel is the default button, so pressing Enter closes the dialog without deleting.
        var dialog = new ContentDialog
        {
            Title = "Delete Q&A",
            Content = $"Delete \"{item.Title}\"? This action cannot be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        await _vm.DeleteConversationAsync(item.ConversationId);
    }

    private async void OnOpenAttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasAttachment item })
        {
            return;
        }

        // FilePath must be absolute, otherwise the Uri constructor throws.
        await Windows.System.Launcher.LaunchUriAsync(new Uri(item.FilePath));
    }

    private async void OnSaveAttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasAttachment item })
        {
            return;
        }

        // The copy goes where the user picks, under the attachment's own name.
        if (await App.Services.GetRequiredService<IFilePickerService>().SaveFileAsync(item.FileName, [Path.GetExtension(item.FilePath)]) is { } target)
            File.Copy(item.FilePath, target, overwrite: true);
    }

    private void OnRemoveAttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JasAttachment item })
        {
            return;
        }

        // Removal needs no confirmation, unlike deleting a conversation.
        _vm.RemoveAttachment(item);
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

        // Handled is set only when a send actually runs, so an Enter that sends nothing is left
        // for other handlers.
        if (_vm.SendCommand.CanExecute(null))
        {
            _vm.SendCommand.Execute(null);
            e.Handled = true;
        }
    }

}
