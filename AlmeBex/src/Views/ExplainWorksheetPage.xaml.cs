using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Uno.Extensions;
using AlmeBex.Services;
using AlmeBex.Telemetry;
using AlmeBex.ViewModels;
using AlmeBex.Core.CloudBackend.Moderation;

namespace AlmeBex.Views;

public sealed partial class ExplainWorksheetPage : Page
{
    private readonly ExplainWorksheetViewModel _vm;
    private readonly ScreenUsageReporter _screenUsage;
    private readonly ScreenWakeLockScope _wakeLock = new(App.Services);

    public ExplainWorksheetPage()
    {
        this.InitializeComponent();

        _vm = ServiceContainer.Instance.GetRequiredService<ExplainWorksheetViewModel>();
        _screenUsage = new ScreenUsageReporter(ServiceContainer.Instance.GetRequiredService<Velbelor.Telemetry.IVelbelorTelemetry>(), nameof(ExplainWorksheetPage));
        DataContext = _vm;
        // Dwell time counts while the page is in the visual tree.
        Loaded += (_, _) => _screenUsage.Start();
        Unloaded += (_, _) => _screenUsage.Stop();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The history is reloaded on every arrival, so worksheets changed elsewhere show up.
        await _vm.LoadHistoryAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // The wake lock is released as soon as the student leaves, not left until the page is
        // collected.
        _wakeLock.Release();
        base.OnNavigatedFrom(e);
    }

    private async void OnHistoryClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is WorksheetHistoryItem item)
        {
            await _vm.OpenHistoryItemAsync(item.Id);
        }
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // Confirm first so an accidental click on the trash can doesn't
        // wipe out a worksheet the student was still editing.
        var dialog = new ContentDialog
        {
            Title = "Delete this worksheet?",
            Content = "This will permanently delete the pages, image, and analysis for this worksheet. This cannot be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Cancel, Escape or any other dismissal leaves the worksheet untouched.
        if (result != ContentDialogResult.Primary)
            return;

        await _vm.DeleteWorksheetAsync();
        // The history is reloaded after the delete so the removed worksheet drops out of the list.
        await _vm.LoadHistoryAsync();
    }

    private void OnMovePageEarlierClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its tray page. A click without one is ignored.
        if (sender is FrameworkElement fe && fe.Tag is PendingWorksheetPage page)
            _vm.MovePendingPage(page, -1);
    }

    private void OnMovePageLaterClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is PendingWorksheetPage page)
            _vm.MovePendingPage(page, +1);
    }

    private void OnRemovePageClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is PendingWorksheetPage page)
            _vm.RemovePendingPage(page);
    }

    /// <summary>Steps through the session's pages; the view model shows the page at the new index.</summary>
    private void OnPreviousPageClick(object sender, RoutedEventArgs e) => _vm.ActivePageIndex = Math.Max(0, _vm.ActivePageIndex - 1);

    private void OnNextPageClick(object sender, RoutedEventArgs e) => _vm.ActivePageIndex = Math.Min(_vm.PageCount - 1, _vm.ActivePageIndex + 1);

    private async void OnPageImageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not int pageNumber)
            return;

        // Single dialog instance with two buttons, so the user is never
        // shown two stacked dialogs back-to-back (which read as the same
        // dialog appearing twice).
        var dialog = new ContentDialog
        {
            Title = $"Page {pageNumber + 1}",
            Content = new Image { Source = _vm.PageImage, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
            PrimaryButtonText = "Move to PDF",
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // The viewmodel clears this page's image state itself once the
            // move succeeds (and restores it if the move fails).
            await _vm.LoadPageAsPdfAsync(pageNumber);
        }
    }

    private async void OnReportReplyClick(object sender, RoutedEventArgs e)
    {
        // A reply with no usable text never opens the dialog, so nothing empty can be reported.
        if (sender is not Button button || button.Tag is not string text || string.IsNullOrWhiteSpace(text))
            return;

        // Confirm first so a stray click doesn't quietly email a reply
        // with no record of what the student was agreeing to.
        var dialog = new ContentDialog
        {
            Title = "Report this reply?",
            Content = "The question, your answer, and this feedback will be sent to AlmeBex for review. Only report replies that break the rules.",
            PrimaryButtonText = "Report",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return;

        await ReportAiContentDialog.ShowAsync(
            ServiceContainer.Instance.GetRequiredService<IAiContentReportService>(), AiReportSurface.Tutor, text, null, XamlRoot);
    }

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter &&
            !Microsoft.UI.Input.InputKeyboardSource
                .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            e.Handled = true;
            // Enter alone submits the text as a new page, and Handled stops the box from also
            // inserting a newline. Shift+Enter falls through, so the student can still type a line
            // break. The command's task is discarded because key handlers cannot await.
            _ = _vm.AddAsPageCommand.ExecuteAsync(null);
        }
    }
}
