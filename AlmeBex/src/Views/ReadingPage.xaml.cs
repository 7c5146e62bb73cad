/*
 * Code-behind for the reading screen. It takes ReadingViewModel from the app's service container,
 * makes it the data context, and turns view-model events and some property changes into PageImage
 * relayouts and binding refreshes. Page width picks a Wide or Narrow visual state. Navigating in
 * loads the view model according to the navigation parameter, starts screen-usage telemetry and,
 * on Mac Catalyst only, takes a wake lock. Navigating away releases the lock and stops telemetry.
 * Button handlers pass parsed tags to view-model commands, write suggestion text to a local file,
 * or check a key before opening a submit dialog.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.System.Display;
using AlmeBex.Controls;
using AlmeBex.Licensing;
using AlmeBex.Services;
using AlmeBex.ViewModels;
using CorePages = AlmeBex.Core.Pages;
namespace AlmeBex.Views;
public sealed partial class ReadingPage : Page
{
    private readonly ReadingViewModel _vm;
    private readonly Telemetry.ScreenUsageReporter _screenUsage;
    private readonly ScreenWakeLockScope _wakeLock;
    private const double WideMinWidth = 1000;
    /// <summary>
    /// Starting at "Narrow" means a first width below 1000 returns early from ApplyWidthState
    /// without calling GoToState.
    /// </summary>
    private string _currentWidthState = "Narrow";
    public ReadingPage()
    {
        InitializeComponent();
        _vm = App.Services!.GetRequiredService<ReadingViewModel>();
        DataContext = _vm;
        Loaded += (_, _) => _vm.AttachAnalysisWatch();
        Unloaded += (_, _) => { _vm.CleanupTts(); _vm.DetachAnalysisWatch(); };
        SizeChanged += (_, e) =>
        {
            ApplyWidthState(e.NewSize.Width);
            RequestRelayout();
        };
        // Runs once at construction with the current ActualWidth; the SizeChanged handler covers
        // every later width.
        ApplyWidthState(ActualWidth);
        _vm.PageImageReady += OnPageImageReady;
        _vm.PageImageLoadFailed += OnPageImageLoadFailed;
        _vm.PropertyChanged += (_, e) =>
        {
            // Only these four properties start a relayout; other property changes leave PageImage
            // layout alone.
            if (e.PropertyName == nameof(ReadingViewModel.ReportCoveredPageStart)
                || e.PropertyName == nameof(ReadingViewModel.TypeScale)
                || e.PropertyName == nameof(ReadingViewModel.ReadingEchoGapMs)
                || e.PropertyName == nameof(ReadingViewModel.PageMaskMode))
                RequestRelayout();
            if (e.PropertyName == nameof(ReadingViewModel.Mode))
                SyncModeToggles();
        };
        _screenUsage = new Telemetry.ScreenUsageReporter(App.Services!.GetRequiredService<Velbelor.Telemetry.ITelemetrySession>(), "reading");
        var show = App.Services!.GetRequiredService<AlmeBex.Core.AppSettings>().ShowTranscript;
        TranscriptHeader.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _wakeLock = new ScreenWakeLockScope(App.Services);
    }
    /// <summary>
    /// If the element is visible, Apply is queued at once. Otherwise a one-shot SizeChanged handler
    /// removes itself and then queues Apply, so the scroll waits until the element has been sized.
    /// </summary>
    private void BringIntoViewWhenShown(FrameworkElement element)
    {
        void Apply()
        {
            if (ActualWidth > 0 || element.Visibility == Visibility.Visible)
                element.StartBringIntoView();
        }
        if (element.Visibility == Visibility.Visible)
            DispatcherQueue.TryEnqueue(Apply);
        else
        {
            void Once(object? s, SizeChangedEventArgs e)
            {
                element.SizeChanged -= Once;
                DispatcherQueue.TryEnqueue(Apply);
            }
            element.SizeChanged += Once;
        }
    }
    private void OnModeToggleClick(object sender, RoutedEventArgs e)
    {
        SyncModeToggles();
    }
    private void SyncModeToggles()
    {
        Bindings.Update();
    }
    private void OnPageImageReady(object? sender, System.EventArgs e)
    {
        // Moves the work onto the page's dispatcher at high priority; the wait's task is
        // discarded, so the handler returns without waiting.
        _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.High, () => _ = PageImage.WaitForLayoutAsync());
    }
    private void OnPageImageLoadFailed(object? sender, string reason) { }
    private void RequestRelayout()
    {
        PageImage.InvalidateLayout();
    }
    private void ApplyWidthState(double width)
    {
        // For example, a width of 999.9 gives Narrow and 1000 gives Wide.
        var state = width >= WideMinWidth ? "Wide" : "Narrow";
        // Returns early while the width stays in the same band, so the visual-state transition is
        // not repeated on every resize.
        if (state == _currentWidthState)
            return;
        _currentWidthState = state;
        VisualStateManager.GoToState(this, state, useTransitions: true);
        RequestRelayout();
    }
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is CorePages.OpenReadingNavigation nav)
        {
            // Calls RuntimeCtor with the view model and nav.Action as its arguments and ignores
            // the result, then loads without a book id.
            _ = nav.RuntimeCtor.Invoke(new object[] { _vm, nav.Action });
            await _vm.LoadAsync();
        }
        else if (e.Parameter is CorePages.ReadingNavigation legacy)
        {
            await _vm.LoadAsync(legacy.BookId);
        }
        else
            await _vm.LoadAsync();
        // Telemetry starts after loading, so the recorded mode is the one LoadAsync left in place.
        _screenUsage.Start(new Velbelor.Telemetry.TelemetryContext(new Dictionary<string, string?>
        {
            ["mode"] = _vm.Mode.ToString(),
        }));
        if (OperatingSystem.IsMacCatalyst())
            _wakeLock.Acquire();
    }
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Release is called on every platform, though Acquire runs only on Mac Catalyst.
        _wakeLock.Release();
        _screenUsage.Stop();
        base.OnNavigatedFrom(e);
    }
    private void OnReadingCharClick(object sender, RoutedEventArgs e)
    {
        // Tags that are missing or not numeric are ignored, and no command runs.
        if (sender is Button b && b.Tag is string tag && int.TryParse(tag, out var ci))
            _vm.BuildReportCommand.Execute(ci);
    }
    private void OnReportUnitClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string tag && int.TryParse(tag, out var ui))
            _vm.BuildReportUnitCommand.Execute(ui);
    }
    private async void OnDeleteReadingClick(object sender, RoutedEventArgs e)
    {
        await _vm.ConfirmAndDeleteReadingAsync(XamlRoot);
    }
    private async void OnDiscardUnfinishedClick(object sender, RoutedEventArgs e)
    {
        await _vm.ConfirmAndDiscardUnfinishedAsync(XamlRoot);
    }
    private async void OpenReportKey_Click(object sender, RoutedEventArgs e)
    {
        var name = _vm.SuggestedFileName;
        // A null or empty name returns before any file is created.
        if (string.IsNullOrEmpty(name))
            return;
        var folder = ApplicationData.Current.LocalFolder;
        // ReplaceExisting overwrites an earlier file with the same name in the app's local folder.
        var outFile = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
        await Windows.Storage.FileIO.WriteTextAsync(outFile, _vm.SuggestText);
        await Windows.System.Launcher.LaunchFileAsync(outFile);
    }
    private void OnOpenWholeBookReportClick(object sender, RoutedEventArgs e)
    {
        // Refreshing first makes SuggestText hold the current whole-book submission before the
        // trimmed key is checked against it. A valid key dismisses the nudges, and no dialog
        // opens.
        _vm.RefreshWholeBookSubmission();
        if (LicenseSigning.Verify(_vm.SuggestText, _vm.NudgeKeyInput.Trim()))
        {
            _vm.DismissReadingNudgesCommand.Execute(null);
            return;
        }
        // Resets the dialog's scroll to the top so it always opens at the start.
        SuggestDialogScroll.ScrollToVerticalOffset(0);
        _vm.OpenSubmitDialogCommand.Execute(ViewModels.ReadingViewModel.ReadingSubmitKind.WholeReading);
    }
    private void OnOpenEchoReportClick(object sender, RoutedEventArgs e)
    {
        // Works the same way as the whole-book handler, but uses the echo submission and the
        // WholeEcho kind.
        _vm.RefreshEchoSubmission();
        if (LicenseSigning.Verify(_vm.SuggestText, _vm.NudgeKeyInput.Trim()))
        {
            _vm.DismissReadingNudgesCommand.Execute(null);
            return;
        }
        SuggestDialogScroll.ScrollToVerticalOffset(0);
        _vm.OpenSubmitDialogCommand.Execute(ViewModels.ReadingViewModel.ReadingSubmitKind.WholeEcho);
    }
}
