using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Controls;
using AlmeBex.Core.CloudBackend.Moderation;
using AlmeBex.Helpers;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>
/// Practice page that walks a student through a single word list. The page switches between a narrow and a wide
/// layout on its width.
/// </summary>
#if __IOS__
[Foundation.Register]
#endif
public sealed partial class SpellingPlayPage : Page
{
    private readonly SpellingPlayViewModel _vm;
    private readonly ScreenWakeLockScope _wakeLock;

    /// <summary>The stage a run handed over from the word lists opens on: the ordinary start of its mode.</summary>
    public const string NormalStage = "normal";

    private const double WideMinWidth = 840;
    private const double SplitMaxWidth = 1280;
    private const double ColumnMaxWidth = 640;

    private string _currentLayout = LayoutStates.Narrow;
    private readonly Layout _narrowWordsLayout;
    private readonly ColumnGridLayout _wideWordsLayout;

    private double _repetitionsScrollOffset;

    public SpellingPlayPage()
    {
        InitializeComponent();

        _vm = App.Services!.GetRequiredService<SpellingPlayViewModel>();
        _wakeLock = new ScreenWakeLockScope(App.Services);
        DataContext = _vm;

        _narrowWordsLayout = WriteWordsRepeater.Layout;

        _wideWordsLayout = new ColumnGridLayout();

        _vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>The shell's navigation from this page.</summary>
    private PageShell Shell => new(this);

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Close is requested both through this property and through the CloseRequested event;
        // either one navigates back.
        if (e.PropertyName == nameof(SpellingPlayViewModel.IsCloseRequested) && _vm.IsCloseRequested)
        {
            Shell.TryNavigateTo("..");
        }
    }

    /// <summary>The page's visual states for its two widths.</summary>
    private static class LayoutStates
    {
        public const string Narrow = "Narrow";
        public const string Wide = "Wide";

        public static void Set(Control page, string state) => VisualStateManager.GoToState(page, state, false);
    }

    private void ApplyLayout()
    {
        if (PageScroll is null)
        {
            return;
        }

        double width = ActualWidth;
        bool wide = width >= WideMinWidth;

        // Within the wide band, lead scales linearly from 360 at MinWidth to 500 at MaxWidth and holds at 500 beyond.
        double lead = 360;
        if (wide)
        {
            double denominator = SplitMaxWidth - WideMinWidth;
            // The denominator guard keeps the ratio at 0 if the two width constants ever become
            // equal.
            double ratio = denominator > 0 ? Math.Clamp((width - WideMinWidth) / denominator, 0, 1) : 0;
            // For example, a width of 1060 gives ratio (1060 - 840) / 440 = 0.5 and a lead of 430.
            lead = 360 + (ratio * 140);
        }

        ApplySplit(wide, lead);
    }

    private void ApplySplit(bool wide, double lead)
    {
        if (wide)
        {
            // Visual states are set only when the layout actually changes, so repeated size
            // changes within one band do nothing.
            if (_currentLayout != LayoutStates.Wide)
            {
                LayoutStates.Set(this, LayoutStates.Wide);
                _currentLayout = LayoutStates.Wide;
            }
        }
        else if (_currentLayout != LayoutStates.Narrow)
        {
            LayoutStates.Set(this, LayoutStates.Narrow);
            _currentLayout = LayoutStates.Narrow;
        }
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Serilog.Log.Debug("Navigated to SpellingPlayPage");
        // Acquired before the awaited initialization and released in OnNavigatedFrom.
        _wakeLock.Acquire();

        // A run handed over from the word lists brings its request in the teach session.
        if ((e.Parameter as SpellingPlayRequest ?? (e.Parameter is SpellingNavArgs { Teach: true } ? WriteFiborSession.Current?.Request : null))
            is { } parameters)
        {
            Serilog.Log.Debug("Opening practice-play for BookId={BookId} Mode={Mode}", parameters.BookId, parameters.Mode);
            await _vm.InitializeAsync(parameters);
            // Subscribed only after initialization finishes and only for valid arguments; the
            // unsubscribe in OnNavigatedFrom is harmless when this never ran.
            _vm.CloseRequested += OnCloseRequested;
        }

        if (PageScroll is not null)
        {
            PageScroll.SizeChanged += (_, _) => ApplyLayout();
            // Applied once now so the layout matches the current width without waiting for a size
            // change.
            ApplyLayout();
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);

        _vm.CloseRequested -= OnCloseRequested;
        _wakeLock.Release();
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Shell.TryNavigateTo("..");

    private async void OpenReportKey_Click(object sender, RoutedEventArgs e)
    {
        string key = "ZDSK-Q6NT-7VLC-4PBG";
        await IosFeedbackSharer.ShareWithUniversialLink(CloudConstants.ZenDesk_Base_WithMode, key);
    }

    private void OnRepetitionsDropDownOpened(object? sender, object e)
    {
        // Remembered on open so the close handler can put the page back where it was; 0 when there
        // is no scroll viewer.
        _repetitionsScrollOffset = PageScroll?.VerticalOffset ?? 0;
    }

    private void OnRepetitionsDropDownClosed(object? sender, object e)
    {
        if (PageScroll is not null)
        {
            // Copied to a local so a later open, which overwrites the field, cannot change the
            // offset this close restores.
            double offset = _repetitionsScrollOffset;
            // Queued twice so the scroll restore runs after any work the closing drop-down queues
            // during this turn, not before it.
            DispatcherQueue.TryEnqueue(() =>
                DispatcherQueue.TryEnqueue(() => PageScroll.ChangeView(null, offset, null, true)));
        }
    }

    private async void OnReportWordFeedbackClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SpellingResultCard card })
        {
            return;
        }

        // The word, its mark and what the student wrote are what the report is about.
        string reported = string.Join(" · ", new[] { card.WordText, card.StatusText, card.Reply }.Where(t => !string.IsNullOrWhiteSpace(t)));
        await ReportAiContentDialog.ShowAsync(
            App.Services!.GetRequiredService<IAiContentReportService>(), AiReportSurface.Tutor, reported, null, XamlRoot);
    }

    private async void OnReportOverallFeedbackClick(object sender, RoutedEventArgs e)
    {
        // The whole sheet's feedback, with the words it covered.
        string reported = string.Join(" · ", new[] { _vm.OverallFeedback, _vm.ReportContextWords }.Where(t => !string.IsNullOrWhiteSpace(t)));
        await ReportAiContentDialog.ShowAsync(
            App.Services!.GetRequiredService<IAiContentReportService>(), AiReportSurface.Tutor, reported, null, XamlRoot);
    }

    private async void OnPendingPhotoTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PendingPhoto photo })
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = string.IsNullOrWhiteSpace(photo.Caption) ? "Photo" : photo.Caption,
            Content = new Image { Source = photo.Preview, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MaxHeight = 600 },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot,
        };
        await dialog.ShowAsync();
    }

    private async void OnEditPendingPhotoClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PendingPhoto photo })
        {
            return;
        }

        var caption = new TextBox { Header = "Name", Text = photo.Caption };
        var altText = new TextBox { Header = "Description", Text = photo.AltText, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            Title = "Edit name and description",
            Content = new StackPanel { Spacing = 12, Children = { caption, altText } },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            photo.Caption = caption.Text;
            photo.AltText = altText.Text;
        }
    }

    private async void OnWordClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }

        // A result row's button says its word; an intro's word button starts the round.
        await _vm.PlayWordCommand.ExecuteAsync(btn.DataContext as SpellingResultCard);
    }

    private async void OnPhotoClick(object sender, RoutedEventArgs e)
    {
        await _vm.AddPhotoCommand.ExecuteAsync(null);
    }

    private void OnRemovePendingPhotoClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PendingPhoto photo })
        {
            _vm.RemovePhoto(photo);
        }
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancelling runs only once the student confirms discarding the session.
        if (!await _vm.ConfirmDiscardAsync())
        {
            return;
        }

        _vm.CancelCommand.Execute(null);
    }
}
