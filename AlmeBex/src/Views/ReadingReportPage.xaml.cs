using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Controls;
using AlmeBex.Core;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class ReadingReportPage : Page
{
    private readonly ReadingReportViewModel _vm;

    /// <summary>
    /// Widths at or above this value use the Wide state, so 1000 is Wide and 999.5 is Narrow.
    /// </summary>
    private const double WideMinWidth = 1000;

    /// <summary>
    /// Starts empty so the first call always moves to a state, because neither "Wide" nor "Narrow"
    /// equals it.
    /// </summary>
    private string _currentWidthState = string.Empty;
    private readonly ScreenWakeLockScope _wakeLock = new(App.Services);

    public ReadingReportPage()
    {
        InitializeComponent();
        // Resolved once per page instance. A missing registration fails construction instead of
        // surfacing later as a null view model.
        _vm = App.Services.GetService(typeof(ReadingReportViewModel))
            as ReadingReportViewModel ?? throw new InvalidOperationException(
                "ReadingReportViewModel is not registered in DI.");
        // Plain {Binding} paths resolve through DataContext, while x:Bind reads the _vm field
        // directly.
        DataContext = _vm;

        // Loaded and SizeChanged can report the same width. The check in ApplyWidthState turns the
        // repeat into a no-op.
        Loaded += (_, _) => ApplyWidthState(ActualWidth);
        SizeChanged += (_, e) => ApplyWidthState(e.NewSize.Width);
    }

    /// <summary>
    /// Pins the layout picker's popup width to the trigger's reserved
    /// width. The picker's selected option (e.g. "Sentences: Words within
    /// sentence") can be wider than the default; the editor toolbar pairs
    /// the picker with buttons whose widths chain off the picker, so
    /// without this the toolbar re-flows while the user is still picking
    /// and the picker appears to slide out from under them.
    /// </summary>
    private void StabiliseLayoutPickerWidth(object sender, SizeChangedEventArgs e)
    {
        PickerWidthStabiliser.Apply(sender as ComboBox, e.NewSize.Width);
    }

    /// <summary>
    /// Single state-switch home for response-width adaptation, driven by the
    /// page width on load and on every SizeChanged.
    ///
    /// Two states:
    /// - <c>Wide</c> — page is comfortable: action-bar buttons of the active
    ///   cell carry their full text labels.
    /// - <c>Narrow</c> — squeezed viewport: buttons drop to icon-only with
    ///   <c>ToolTip</c> carrying the label.
    /// </summary>
    private void ApplyWidthState(double width)
    {
        // No state is recorded when the root is absent, so the next width event tries again.
        if (RootGrid is null) return;

        bool wide = width >= WideMinWidth;
        // These strings must match VisualState names defined for RootGrid. GoToState does nothing
        // if no state of that name exists.
        string state = wide ? "Wide" : "Narrow";
        // Only a crossing of the threshold switches state. Resizing within one band never replays
        // transitions.
        if (string.Equals(_currentWidthState, state, StringComparison.Ordinal))
            return;

        _currentWidthState = state;
        VisualStateManager.GoToState(this, state, useTransitions: true);
    }

    /// <summary>
    /// Subscribes to the view model, keeps the screen awake and loads the
    /// reading passed as the navigation parameter.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Subscribing here and unsubscribing in OnNavigatedFrom keeps one handler per visit, so
        // repeated navigation doesn't stack handlers.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.EditRequested += OnEditRequested;
        // Paired with the Release in OnNavigatedFrom. The lock is taken before loading, so the
        // screen stays awake while the report loads.
        _wakeLock.Acquire();

        // A null parameter or any other type loads nothing, but the page is still subscribed and
        // still holds the wake lock.
        if (e.Parameter is BookReadingRow row)
        {
            // This runs after the subscription, so property changes raised during the load reach
            // OnVmPropertyChanged.
            await _vm.LoadAsync(row);
        }
        else if (e.Parameter is BookReportRequest request)
        {
            await _vm.LoadAsync(request);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);

        // Detach from the VM so a page that has been left no longer receives
        // its property changes.
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.EditRequested -= OnEditRequested;
        _wakeLock.Release();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>Opens the recording editor on the reading the view model hands over.</summary>
    private void OnEditRequested(object? sender, RecordingEditRequest request) =>
        Frame.Navigate(typeof(RecordingEditorPage), request);

    /// <summary>The whole report, as shown, rendered as a PDF.</summary>
    private Task<byte[]> CaptureReportPdfAsync() => _vm.RenderReportPdfAsync();

    private async void OpenReportKey_Click(object sender, RoutedEventArgs e)
    {
        await PlatformFilePickerBridge.OpenWithMatchingAppAsync(
            _vm.TextKeyReferenceFileUrl,
            _vm.TextKeyReferenceSuggestedFileName,
            _vm.TextKeyReferenceFileTypeChoices);
    }

    /// <summary>
    /// Opens the card the reading's playback stands in or last passed (the group of words behind one
    /// transcript segment) for trimming; nothing opens before the first card with audio.
    /// </summary>
    private void OnAdjustCardClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BookReadingRow { Playback: { } playback } row }) return;
        var at = playback.PositionSeconds;
        if (row.CellGroups.LastOrDefault(g => g.ClipStart <= at) is not { } card) return;
        Frame.Navigate(typeof(CardTrimPage),
            new CardTrimRequest(row.SessionId, card.SegmentIndex, card.FirstUnit, card.LastUnit, row.Language));
    }

    /// <summary>
    /// Saves the tapped reading's recording through the platform file picker.
    /// </summary>
    private async void OnDownloadRecordingClick(object sender, RoutedEventArgs e)
    {
        // Taps from elements whose Tag is not a BookReadingRow are ignored.
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;

        await _vm.DownloadRecordingAsync(row);
    }

    private void OnOpenSpellingRun(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RecordingSpellingRow row }) return;
        SpellingModal.ShowModal(row, _vm, addRequested: false);
    }

    /// <summary>
    /// Opens the tapped recording for editing when it carries a reader kind;
    /// otherwise files a synthetic inspection.
    /// </summary>
    private void OnEditRecordingClick(object sender, RoutedEventArgs e)
    {
        // Only a Button sender is accepted here, unlike the other row handlers, which take any
        // FrameworkElement.
        if (sender is not Button { Tag: BookReadingRow row }) return;
        // A null ReportReaderKind takes the synthetic-inspection branch.
        if (row.ReportReaderKind is string kind)
        {
            _vm.EditRow(row);
        }
        else
        {
            _vm.PublishSyntheticInspectionFiled();
        }
    }

    /// <summary>
    /// Re-runs whole-recording analysis (spelling, grammar, usage) for the tapped
    /// recording. Confirms first — the run rewrites the report.
    /// </summary>
    private async void OnReanalyseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;
        // Both checks run before the dialog, so it is never shown for a run that cannot start.
        if (_vm.IsEditorOpen || !_vm.CanReanalyzeRecording) return;

        var result = await ReanalysisConfirmDialog.ShowAsync(
            this.XamlRoot,
            "Reanalyse this recording?",
            "This will run the whole recording through all three analysis stages " +
            "(spelling, grammar, and usage) again, overwriting the current report.");
        // Secondary, None or a dismissed dialog all cancel the run.
        if (result != ContentDialogResult.Primary) return;

        await _vm.ReanalyzeRecordingAsync(row);
    }

    /// <summary>
    /// Re-runs whole-recording analysis on the reference page the tapped recording was
    /// filmed against. Confirms first.
    /// </summary>
    private async void OnReanalyseWholeBookClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;
        if (_vm.IsEditorOpen || !_vm.CanReanalyzeWholeRecording) return;

        var result = await ReanalysisConfirmDialog.ShowAsync(
            this.XamlRoot,
            "Reanalyse the whole recording?",
            "This will run the whole recording through all three analysis stages " +
            "(spelling, grammar, and usage) again, overwriting the current report " +
            "and any sibling reports stitched on this recording.");
        if (result != ContentDialogResult.Primary) return;

        await _vm.ReanalyzeWholeRecordingAsync(row);
    }

    /// <summary>
    /// Pops the tapped recording's reference-page scope off a session. Confirms first,
    /// noting it overwrites the report with the full-page grading.
    /// </summary>
    private async void OnRestorePageScopeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;
        // Only the open editor blocks this action, since there is no Can* flag for restoring page
        // scope.
        if (_vm.IsEditorOpen) return;

        var result = await ReanalysisConfirmDialog.ShowAsync(
            this.XamlRoot,
            "Restore the reference page?",
            "This raises the recording's page context back to the full reference page " +
            "by removing the presumed text, then runs the whole recording through all " +
            "three analysis stages again, overwriting this report and leaving the " +
            "session. The report regains place-based references.");
        if (result != ContentDialogResult.Primary) return;

        await _vm.RestoreMarkReviewPageScopeAsync(row);
    }

    /// <summary>
    /// Rolls back a recording session stitch (leave the session). Confirms first —
    /// groups heal onto each recording's own page, so sentence references shift.
    /// </summary>
    private async void OnUndoReanalysisClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;
        // As with restore, only an open editor blocks the undo.
        if (_vm.IsEditorOpen) return;

        var result = await ReanalysisConfirmDialog.ShowAsync(
            this.XamlRoot,
            "Undo the reanalysis?",
            "This undoes the session reanalysis, rolling the session back and leaving it. " +
            "Grammar, usage, and sentence-spanning spelling are lost. " +
            "A new reanalysis of the whole recording redistributes the services if wanted.");
        if (result != ContentDialogResult.Primary) return;

        await _vm.UndoReanalysisAsync(row);
    }

    /// <summary>
    /// Re-runs whole-file analysis for the currently displayed reader option —
    /// the file is simply placed outside any session. Confirms first: the run
    /// overwrites this report for the active reader with full-file coverage.
    /// </summary>
    private async void OnReanalyseWholeReportClick(object sender, RoutedEventArgs e)
    {
        // This is the one reanalysis handler that needs no tapped row, because it acts on the
        // displayed reader option.
        if (_vm.IsEditorOpen || !_vm.CanReanalyzeWholeReport) return;

        var result = await ReanalysisConfirmDialog.ShowAsync(
            this.XamlRoot,
            "Reanalyse the whole report?",
            "This will run the whole file through all three analysis stages " +
            "(spelling, grammar, and usage) again for the selected reader option, " +
            "overwriting the current report.");
        if (result != ContentDialogResult.Primary) return;

        await _vm.ReanalyzeWholeReportAsync();
    }

    /// <summary>
    /// Asks the worker to abort the in-flight whole-report reanalysis.
    /// </summary>
    private void OnCancelReanalyseWholeReportClick(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click returns at once without waiting for the cancel to
        // complete.
        _ = _vm.CancelReanalyzeWholeReportAsync();
    }

    /// <summary>
    /// Shares the tapped reading as a local .zen archive, so the file keeps its
    /// chat entry and recording clip and round-trips cleanly through Import .zen.
    /// The archive is staged to the share cache, then the platform hands it to
    /// email or any installed app; see <c>ReadingShareStaging</c>.
    /// </summary>
    private async void OnShareReadingClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;

        byte[] bytes = await _vm.BuildReadingArchiveAsync(row);
        // With Title "Alice" and RecordingId "r7" the name is "Alice-r7.zen". A null RecordingId,
        // or one equal to "Alice", gives "Alice.zen" and so avoids "Alice-Alice.zen".
        string sharedName = row.RecordingId is { } recordingId && recordingId != _vm.Title
            ? $"{_vm.Title}-{recordingId}.zen"
            : $"{_vm.Title}.zen";
        await ReadingShareStaging.HandoffAsync(bytes, sharedName);
    }

    /// <summary>
    /// Confirms and deletes the tapped reading. The book itself stays in the
    /// catalog.
    /// </summary>
    private async void OnDeleteReadingClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;

        var result = await ReanalysisConfirmDialog.ShowAsync(
            this.XamlRoot,
            "Delete this reading?",
            "This removes the reading and its report from sync.booknotes.example. The book stays in your catalog. You will be redirected to the catalog when the delete completes.");
        if (result != ContentDialogResult.Primary) return;

        await _vm.DeleteReadingAsync(row);
    }

    /// <summary>
    /// Copies the active section's per-instance listing to the clipboard as TSV.
    /// </summary>
    private void OnCopyReportClick(object sender, RoutedEventArgs e)
    {
        // The active section's Basis is the command parameter.
        _vm.CopyReportTextCommand.Execute(_vm.ActiveReportSection.Basis!);
    }

    /// <summary>
    /// Saves the whole recording's listing through the platform file picker.
    /// </summary>
    private async void OnDownloadWholeRecordingClick(object sender, RoutedEventArgs e)
    {
        await _vm.DownloadWholeRecordingAsync();
    }

    /// <summary>
    /// Copies the recording's full mark-review report: the header, every
    /// section's per-instance word report, and the line-anchored chat block.
    /// Each part is its own TSV block, separated by one blank line.
    /// </summary>
    private void OnCopyWholeReportClick(object sender, RoutedEventArgs e)
    {
        _vm.CopyWholeReportCommand.Execute(null);
    }

    /// <summary>
    /// Renders the report as a PDF and saves it through the platform file picker.
    /// </summary>
    private async void OnDownloadWholeReportPdfClick(object sender, RoutedEventArgs e)
    {
        byte[] pdf = await CaptureReportPdfAsync();
        await PlatformFilePickerBridge.SaveBytesAsync(pdf, $"{_vm.Title}-report.pdf");
    }

    /// <summary>
    /// Renders the report as a PDF and shares it through the platform share sheet.
    /// </summary>
    private async void OnShareWholeReportClick(object sender, RoutedEventArgs e)
    {
        byte[] pdf = await CaptureReportPdfAsync();
        await PlatformFilePickerBridge.ShareBytesAsync(
            pdf,
            $"{_vm.Title}-report.pdf",
            $"{_vm.Title} — reading report");
    }

    private async void OnCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CardWordCell { DataContext: ReportCellVm cell }) return;
        // The Shift state is read at click time and sent with the cell as one tuple.
        bool shiftHeld = PointerModifierState.ShiftHeld();
        await _vm.ToggleGroupCommand.ExecuteAsync((cell, shiftHeld));
    }

    private async void OnReferenceCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CardWordCell { DataContext: ReportCellVm cell }) return;
        // This reads the same as OnCellClick but targets the reference group command.
        bool shiftHeld = PointerModifierState.ShiftHeld();
        await _vm.ToggleReferenceGroupCommand.ExecuteAsync((cell, shiftHeld));
    }

    /// <summary>
    /// Handles a modifier-held tap on the reference sentence's own text
    /// block. Shift toggles the sentence's refgroup; a plain tap passes
    /// through.
    /// </summary>
    private async void OnReferenceTextBlockTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReportCellVm cell }) return;
        bool shiftHeld = PointerModifierState.ShiftHeld();
        // Plain taps stop here so they pass through without toggling. Only Shift-held taps reach
        // the command.
        if (!shiftHeld) return;
        await _vm.ToggleReferenceGroupCommand.ExecuteAsync((cell, shiftHeld));
    }

    /// <summary>
    /// Plays the tapped cell's reference text through the system speech engine.
    /// </summary>
    private async void OnHearReferenceTextClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReportCellVm cell }) return;
        await _vm.HearReferenceText(cell);
    }

    /// <summary>
    /// Renders the tapped reading's report as a PDF and saves it through the
    /// platform file picker.
    /// </summary>
    private async void OnDownloadPdfClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BookReadingRow row }) return;

        byte[] pdf = await _vm.RenderRecordingPdfAsync(row);
        // Title "Alice" with RecordingId "r7" gives "Alice-r7.pdf". A null RecordingId
        // interpolates as empty, giving "Alice-.pdf".
        await PlatformFilePickerBridge.SaveBytesAsync(pdf, $"{_vm.Title}-{row.RecordingId}.pdf");
    }

    /// <summary>
    /// Builds the reader-picker options for the tapped recording as a menu
    /// flyout attached to the button; picking an option reassigns the
    /// recording to that reader.
    /// </summary>
    private async void OnReassignClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: BookReadingRow row } button) return;

        var flyout = new MenuFlyout();
        var options = await _vm.GetReaderOptionsAsync(row);
        // With no reader options, no flyout is shown and the tap has no visible effect.
        if (options.Count == 0) return;

        foreach (var target in options)
        {
            var item = new MenuFlyoutItem { Text = target.Display };
            // Each foreach iteration has its own target variable, so each item reassigns the
            // recording to its own option.
            item.Click += async (_, _) => await _vm.ReassignReaderAsync(row, target);
            flyout.Items.Add(item);
        }

        // The flyout is anchored to the tapped Reassign button.
        flyout.ShowAt(button);
    }
}
