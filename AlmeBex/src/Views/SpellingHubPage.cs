/*
 * Hosts a spelling hub page whose view model comes from the app's service container and whose
 * words and controls panels are rearranged between side-by-side and stacked layouts as the width
 * changes. Arriving on the page starts the view model's session. Practice and flip-fixer requests
 * raised by the view model become frame navigation, and those handlers are detached when leaving.
 * Buttons open the book editor for a new list, and clicking a word asks the view model to share
 * it.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class SpellingHubPage : Page
{
    private readonly SpellingHubViewModel _vm;

    public SpellingHubPage()
    {
        // The data context is set before InitializeComponent, so bindings created there already
        // see the view model.
        base.DataContext = this._vm = App.Services!.GetRequiredService<SpellingHubViewModel>();
        this.InitializeComponent();
        this.Loaded += (_, _) =>
        {
            // Hooked only after Loaded, when the grid parts exist. The current width is applied at
            // once because SizeChanged fires only on a later resize.
            this.SizeChanged += (_, e) => ApplyWidthState(e.NewSize.Width);
            ApplyWidthState(this.ActualWidth);
        };
        // These subscriptions are removed in OnNavigatedFrom.
        this._vm.PracticeRequested += OnPracticeRequested;
        this._vm.FlipFixersRequested += OnFlipFixersRequested;
    }

    // --- Responsive width states --------------------------------------
    private const double WideMinWidth = 840;
    /// <summary>
    /// Caps the controls column in the wide layout; MinControlsWidth is its floor.
    /// </summary>
    private const double MaxControlsWidth = 560;
    private const double MinControlsWidth = 440;
    private const double WordsReserve = 380;

    /// <summary>
    /// Records the last layout applied, so resizes that stay on one side of WideMinWidth return
    /// early instead of rebuilding the grid.
    /// </summary>
    private string _currentWidthState;

    private void ApplyWidthState(double width)
    {
        // Side-by-side: words list left, controls right.
        if (width >= WideMinWidth)
        {
            if (_currentWidthState == LayoutStateConstants.WideState) return;
            _currentWidthState = LayoutStateConstants.WideState;

            // The controls column takes 42% of the width within the bounds: 1000 gives 420, raised
            // to 440; 1200 gives 504; 1400 gives 588, cut to 560.
            double controlsWidth = Math.Clamp(width * 0.42, MinControlsWidth, MaxControlsWidth);

            WordsRow.Height = new GridLength(1, GridUnitType.Star);
            ControlsRow.Height = GridLength.Auto;
            WordsColumn.Width = new GridLength(1, GridUnitType.Star);
            ControlsColumn.Width = new GridLength(controlsWidth);
            ControlsColumn.MaxWidth = MaxControlsWidth;

            WordsPanel.MaxWidth = double.PositiveInfinity;
            ControlsPanel.Margin = new Thickness(20);
            SetupHeader.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            // Both panels are removed and re-added after their cells are set. This leaves them as
            // the grid's last two children, with WordsPanel ahead of ControlsPanel.
            HubBody.Children.Remove(WordsPanel);
            HubBody.Children.Remove(ControlsPanel);
            Grid.SetColumn(WordsPanel, 0);
            Grid.SetRow(WordsPanel, 0);
            Grid.SetColumn(ControlsPanel, 1);
            Grid.SetRow(ControlsPanel, 0);
            HubBody.Children.Add(WordsPanel);
            HubBody.Children.Add(ControlsPanel);
        }
        else
        {
            if (_currentWidthState == LayoutStateConstants.NarrowState) return;
            _currentWidthState = LayoutStateConstants.NarrowState;

            WordsRow.Height = new GridLength(1, GridUnitType.Star);
            ControlsRow.Height = GridLength.Auto;
            WordsColumn.Width = new GridLength(1, GridUnitType.Star);
            // The second column collapses to zero. The controls move to row 1 under the words, and
            // that Auto row sizes to their content.
            ControlsColumn.Width = new GridLength(0);
            WordsPanel.MaxWidth = double.PositiveInfinity;
            ControlsPanel.Margin = new Thickness(16, 8, 16, 16);
            SetupHeader.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            HubBody.Children.Remove(WordsPanel);
            HubBody.Children.Remove(ControlsPanel);
            Grid.SetColumn(WordsPanel, 0);
            Grid.SetRow(WordsPanel, 0);
            Grid.SetColumn(ControlsPanel, 0);
            Grid.SetRow(ControlsPanel, 1);
            HubBody.Children.Add(WordsPanel);
            HubBody.Children.Add(ControlsPanel);
        }
    }

    /// <summary>
    /// This is async void because it overrides a void method; the session start is awaited without
    /// blocking navigation.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await _vm.StartSessionAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        this._vm.PracticeRequested -= OnPracticeRequested;
        this._vm.FlipFixersRequested -= OnFlipFixersRequested;
    }

    /// <summary>
    /// With no frame, nothing happens. Otherwise the request is handed to the "SpellingPlay" route,
    /// and the returned task is discarded.
    /// </summary>
    private void OnPracticeRequested(object sender, SpellingPlayRequest request)
        => _ = this.Frame is { } frame ? new Uno.Extensions.Navigation.FrameNavigator(frame).NavigateRouteAsync(this, "SpellingPlay", request) : null;

    private void OnFlipFixersRequested(object sender, FlipFixerRequest request)
        => this.Frame?.Navigate(typeof(FlipFixerPage), request);

    /// <summary>A new spelling list is made in the book editor, its pages from a book photo or a local PDF.</summary>
    private void OnNewSpellingListFromPhotoClick(object sender, RoutedEventArgs e)
        => this.Frame?.Navigate(typeof(CloudBookEditorPage), new AlmeBex.Model.CloudPageNavigationArgs(null, null, AlmeBex.Model.CloudPageOpenMode.FromBookPhoto) { OpenAsNewSpellingList = true, Language = _vm.ListLanguage });

    /// <summary>
    /// This matches the photo handler, but the editor opens from a local PDF.
    /// </summary>
    private void OnNewSpellingListFromPdfClick(object sender, RoutedEventArgs e)
        => this.Frame?.Navigate(typeof(CloudBookEditorPage), new AlmeBex.Model.CloudPageNavigationArgs(null, null, AlmeBex.Model.CloudPageOpenMode.FromLocalPdf) { OpenAsNewSpellingList = true, Language = _vm.ListLanguage });

    // --- Per-word actions ------------------------------------------
    private async void OnWordClick(object sender, RoutedEventArgs e)
    {
        // Only senders whose DataContext is a SpellingHubWord are shared; other clicks are
        // ignored.
        if (sender is FrameworkElement { DataContext: SpellingHubWord word })
            await _vm.ShareWordAsync(word);
    }
}
