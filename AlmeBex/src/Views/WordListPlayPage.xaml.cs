using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Velbelor.Telemetry;
using AlmeBex.Services;
using AlmeBex.Telemetry;
using AlmeBex.ViewModels;
using SpellingPage = AlmeBex.Views.SpellingPlayPage;

namespace AlmeBex.Views;

public sealed partial class WordListPlayPage : Page
{
    // Side-by-side breakpoint for the flash and spelling-test layouts: pages at least this wide show the controls
    // column beside the word stage instead of stacking them.
    private const double WideMinWidth = 900;

    // The fixed width of that controls column: it stays a constant size as the window resizes, while the word
    // stage takes whatever horizontal space is left over.
    private const double ControlsWidth = 560;

    // Caps the word stage in the side-by-side layout. On a wide window the leftover (star-sized) column would otherwise stretch
    // the last-spoken word to an awkward width; this caps it and releases the excess into the margins either side.
    private const double ColumnMaxWidth = 640;

    private readonly WordListPlayViewModel _vm;

    // The teach/flash layout the page is currently arranged for, so a resize only restacks when it changes.
    private string? _currentLayout;
    private readonly ScreenUsageReporter _screenUsage;
    private readonly ScreenWakeLockScope _wakeLock;

    public WordListPlayPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<WordListPlayViewModel>();
        DataContext = _vm;
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        // Game length is preset-driven: the question presets (Easy/Medium/Hard) pick a number of questions but leave the
        // length alone; the pool-standard presets (Standard/Challenge) pick both. A manual edit of either control flips
        // back to custom, which the VM handles itself through its own length/size subscriptions.
        _vm.PresetApplied += preset =>
        {
            // A preset that leaves length alone only clears the preset flag. Otherwise the length
            // follows the preset, so a preset with 20 questions sets GameLength to 20.
            if (preset.GameLeavesLengthAlone)
                _vm.GameLengthIsPreset = false;
            else
            {
                _vm.GameLengthIsPreset = true;
                _vm.GameLength = preset.Questions;
            }
        };

        ApplyLayout();
        SizeChanged += (_, _) => ApplyLayout();

        // At the write-practice turn flip the page over to the spelling page. The VM raises the request; the page
        // does the navigation because it owns the navigation context.
        _vm.WritePracticeRequested += OnWritePracticeRequested;

        _screenUsage = new ScreenUsageReporter(App.Services.GetRequiredService<IVelbelorTelemetry>(), "WordListPlay");
        _wakeLock = new ScreenWakeLockScope(App.Services);
    }
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A wait state starts or ends (the start screen reappears for the next round). The hold to advance
        // is driven by the pointer event; only end the hold when the wait is over.
        if (e.PropertyName == nameof(WordListPlayViewModel.GameBetweenRound))
        {
            // Entering the wait always forces the stacked placement, whatever the width. The next
            // ApplyLayout, such as one from a resize, recomputes it from the width.
            if (_vm.GameBetweenRound)
                PlaceWordsPanel(beside: false);
            else
                _vm.EndGameHold();
        }
        // The test has finished: bring the results up beside the game. This enlarges the set-name caption, so the layout must be
        // re-applied - or the caption's wider columns would overflow and clip on the right.
        // (GameTestFinished and GameSessionStarted are read from these.)
        else if (e.PropertyName is nameof(WordListPlayViewModel.IsTestComplete) or nameof(WordListPlayViewModel.IsTestRunning)
            or nameof(WordListPlayViewModel.IsGameInProgress))
            ApplyLayout();
    }

    private void ApplyLayout()
    {
        // The characters of the current card, as the breakdown lists them.
        int count = _vm.CardBreakdown.Count;
        // Precedence is test-finished, then a started session mapped by word
        // count, else "teach". For example, a started session with 3 words gives "triple", and any
        // count outside 0-4 gives "ungroup".
        var target = _vm.GameTestFinished ? "testresult" : _vm.GameSessionStarted ? count switch
        {
            0 => "start",
            1 => "single",
            2 => "dual",
            3 => "triple",
            4 => "quad",
            _ => "ungroup",
        } : "teach";

        // The left panel is hidden on the result panel.
        LeftPanel.Visibility = _vm.GameTestFinished ? Visibility.Collapsed : Visibility.Visible;
        BottomPanel.Visibility = _vm.GameSessionStarted ? Visibility.Visible : Visibility.Collapsed;
        TopPanel.Visibility = _vm.GameTestFinished
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The larger of the two widths decides, so either the page body or the scroll viewport
        // reaching 900 is enough to go side by side. Before the first layout pass ActualWidth is
        // 0, so the constructor's call at startup lays the page out stacked.
        bool beside = Math.Max(PageBody.ActualWidth, PageScroll.ViewportWidth) >= WideMinWidth;
        PlaceWordsPanel(beside);

        // Separate card-testing from the word-caption area on large screens: a vertical rule at the left of the test-results panel.
        // It shows only with the test results up AND room for the page to be side-by-side; stacked (small window, or the narrow
        // cards panel) there is nothing to separate.
        bool wideTestResult = target == "testresult" && beside;
        TestResultSplit.Visibility = wideTestResult ? Visibility.Visible : Visibility.Collapsed;

        // This early exit comes after the visibility and placement steps, so those still run on
        // every resize. Only the span, width and mode switching below is skipped while the target
        // name is unchanged.
        if (target == _currentLayout)
            return;

        _currentLayout = target;

        // Teach is multi-column: the left panel spreads across two columns.
        bool dual = _currentLayout == "teach";
        LeftPanel.SetValue(Grid.ColumnSpanProperty, dual ? 2 : 1);
        // The two-column teach width is twice the single-column one: 860 = 2 × 430.
        LeftPanel.MaxWidth = dual ? 860 : 430;
        if (dual)
            LeftPanel.SetValue(Grid.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        else
            LeftPanel.ClearValue(Grid.HorizontalAlignmentProperty);
        LeftPanel.Spacing = dual ? 12 : 0;

        switch (_currentLayout)
        {
            case "teach":
                showMode(FlashSide);
                hide(CardBreakdownHeader);
                break;
            case "testresult":
                showMode(TestResultSide);
                hide(CardBreakdownHeader);
                hide(BottomPanel);
                break;
            case "start":
                showMode(FlashSide);
                hide(CardBreakdownHeader);
                break;
            case "ungroup": // 5 or more words.
                showMode(FlashSide);
                showCardBreakdown();
                break;
            default: // 1-4 words, and the between-round screen.
                showMode(FlashSide);
                showCardBreakdown();
                break;
        }

        // Show one side of the word stage and hide the other.
        void showMode(StackPanel side)
        {
            FlashSide.Visibility = side == FlashSide ? Visibility.Visible : Visibility.Collapsed;
            TestResultSide.Visibility = side == TestResultSide ? Visibility.Visible : Visibility.Collapsed;
        }

        void showCardBreakdown() => CardBreakdownHeader.Visibility = Visibility.Visible;

        static void hide(UIElement element) => element.Visibility = Visibility.Collapsed;
    }

    // Place the words panel either beside the flash controls (wide) or stacked with them (narrow).
    private void PlaceWordsPanel(bool beside)
    {
        // The caption sits above the two playing columns, spanning both in the side-by-side layout.
        BottomPanel.SetValue(Grid.ColumnSpanProperty, beside ? 2 : 1);
        BottomPanel.HorizontalAlignment = beside ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;

        // The word stage takes the words column in the side-by-side layout; its constant-width controls column sits beside it on wide windows only.
        ControlsColumn.Width = beside ? new GridLength(ControlsWidth) : new GridLength(0);
        WordsColumn.Width = new GridLength(1, GridUnitType.Star);
        // An infinite maximum lifts the cap when stacked, so the single column can take the full
        // width.
        WordsColumn.MaxWidth = beside ? ColumnMaxWidth : double.PositiveInfinity;
        WordsPanel.HorizontalAlignment = beside ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        Grid.SetColumn(WordsPanel, beside ? 1 : 0);
        Grid.SetRow(WordsPanel, beside ? 3 : 1);
        Grid.SetColumnSpan(WordsPanel, beside ? 2 : 1);
        // The row span is reset on every call, so the panel never keeps a span from earlier.
        Grid.SetRowSpan(WordsPanel, 1);
    }

    // The VM asks for a write-practice session; the page shows the write session on the spelling page, and at its
    // end the practice flips back ("Back to writing").
    private void OnWritePracticeRequested(object sender, SpellingPlayRequest request)
    {
        // Without a hosting Frame the request is dropped and no write session starts.
        if (Frame is null)
            return;
        // When a write stage is chosen, switch to it before the session starts.
        if (request.WriteStage is { } stage)
            _vm.SelectedWriteStage = stage;
        // The write schedule plays on the spelling page (it owns the write flow).
        WriteFiborSession.StartTeach(request.StudyWords);
        // The current frame content, this page, goes to the spelling page in its navigation
        // arguments.
        Frame.Navigate(typeof(SpellingPage), new SpellingNavArgs(Frame.Content, SpellingPage.NormalStage, true));
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _screenUsage.Start();
        // Clear the stop-after-each-word mode on arrival so a plain re-entry cannot inherit the previous visit's setting.
        _vm.StopAfterEachWord = false;
        await _vm.LoadAsync(e.Parameter as Guid?);
        _vm.OnEntering();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _screenUsage.Stop();
        // Leaving the page stops the round, so nothing keeps playing (and the audio is released).
        _ = _vm.LeaveActiveSessionAsync();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// A sender that is not a Button throws InvalidCastException here.
    /// </summary>
    private void OnCardSlotClick(object sender, RoutedEventArgs e) => _vm.CardSlotClickCommand.Execute(((Button)sender).DataContext);

    // Button handlers are async void: an escaping exception here surfaces as an unhandled UI exception.
    private async void OnCancelTestClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _vm.CancelCurrentTestCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            // Fire-and-forget from the UI button handler; log so an escaping dialog or VM fault
            // cannot surface as an unhandled UI exception.
            Serilog.Log.Warning(ex, "Start next test cancel handler faulted");
        }
    }

    private async void OnWordClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The element's Tag is passed as the command parameter, so the sender must be a
            // FrameworkElement.
            await _vm.ReplaySingleWordCommand.ExecuteAsync(((FrameworkElement)sender).Tag);
        }
        catch (Exception ex)
        {
            // Fire-and-forget from the UI button handler; log so a replay-command fault cannot escape as an
            // unobserved async-void exception.
            Serilog.Log.Warning(ex, "Single-word replay handler faulted");
        }
    }

    private void OnFlashCardWordTapped(object sender, TappedRoutedEventArgs e) => _vm.FlashCardTappedCommand.Execute(((FrameworkElement)sender).Tag);

    private void OnLastSpokenWordTapped(object sender, TappedRoutedEventArgs e) => _vm.ToggleReplayColourCommand.Execute(null);
}
