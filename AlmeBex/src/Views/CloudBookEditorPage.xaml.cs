/*
 * Code-behind for a cloud book page editor. It pairs three text boxes with line-number gutters,
 * switches between Wide and Narrow visual states by page width, and sizes a page image that can be
 * dragged, clicked, double-tapped or stepped with arrow keys. Navigation parameters pick which
 * view-model load routine fills the editor. Most layout work goes through RequestRelayout: it
 * applies the width state and image height at once, then queues a font and gutter refresh on the
 * dispatcher. Build timing, screen usage and a screen wake lock are tracked across the page's
 * life.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.DependencyInjection;
using AlmeBex.Controls;
using AlmeBex.Diagnostics;
using AlmeBex.Model;
using AlmeBex.Services;
using AlmeBex.Telemetry;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class CloudBookEditorPage : Page
{
    /// <summary>
    /// Navigation parameter strings. OnNavigatedTo compares ImportPdfParameter ordinally to start a
    /// PDF import; the other is not read here.
    /// </summary>
    public const string ImportPdfParameter = "import-pdf";
    public const string NewSpellingListFromPhotoParameter = "new-spelling-list-from-photo";

    private readonly CloudBookEditorViewModel _vm;
    private readonly ScreenUsageReporter _screenUsage;
    /// <summary>
    /// Acquired in OnNavigatedTo and released in OnNavigatedFrom, so it is held only while the page
    /// is shown.
    /// </summary>
    private readonly ScreenWakeLockScope _wakeLock;

    /// <summary>
    /// At or above this page width the Wide visual state applies; 999.5 gives Narrow and 1000 gives
    /// Wide.
    /// </summary>
    private const double WideMinWidth = 1000d;
    /// <summary>
    /// Starts null so the first ApplyWidthState call always enters a state, even Narrow.
    /// </summary>
    private string? _currentWidthState;

    private const double NarrowImageHeight = 260d;
    private const double WideListImageHeight = 220d;
    private const double WideImageFraction = 0.45;
    private const double WideImageMinHeight = 360d;

    /// <summary>
    /// A zero-sized TextBlock, never placed in the tree, used only to measure line height for the
    /// gutters.
    /// </summary>
    private readonly TextBlock _gutterMeasurer = new TextBlock();
    /// <summary>
    /// Stays false until the first Loaded event, so button size changes during construction do not
    /// update labels.
    /// </summary>
    private bool _adaptiveCoverButtonsReady;

    /// <summary>
    /// State for one image-resize gesture: whether a drag is active, whether it moved past
    /// ResizeDragThreshold, and the start Y and start height that deltas are measured from.
    /// </summary>
    private bool _isResizingImage;
    private bool _imageResizeMoved;
    private double _resizeStartY;
    private double _resizeStartHeight;
    /// <summary>
    /// Kept so EndImageResizeListening can remove exactly the handlers added on press.
    /// </summary>
    private PointerEventHandler? _resizeMovedHandler;
    private PointerEventHandler? _resizeReleasedHandler;
    /// <summary>
    /// The pointer must move at least this many pixels before a press counts as a drag rather than
    /// a click.
    /// </summary>
    private const double ResizeDragThreshold = 2d;

    public CloudBookEditorPage()
    {
        // vmMs covers resolving the provider, view model and telemetry. xamlMs is only the
        // InitializeComponent time. Both come from one stopwatch.
        var sw = Stopwatch.StartNew();
        var serviceProvider = Ioc.Default.GetRequiredService<IServiceProvider>();
        _vm = Ioc.Default.GetRequiredService<CloudBookEditorViewModel>();
        var telemetry = Ioc.Default.GetRequiredService<Velbelor.Telemetry.IVelbelorTelemetry>();
        var vmMs = sw.Elapsed.TotalMilliseconds;

        InitializeComponent();
        var xamlMs = sw.Elapsed.TotalMilliseconds - vmMs;

        _screenUsage = new ScreenUsageReporter(telemetry, GetType().Name);
        _wakeLock = new ScreenWakeLockScope(serviceProvider);

        // Required caching keeps this instance across navigations, so the constructor runs once
        // and OnNavigatedTo reloads state on each visit.
        NavigationCacheMode = NavigationCacheMode.Required;
        Loaded += OnPageLoaded;
        SizeChanged += (_, _) => RequestRelayout();
        DataContext = _vm;
        _vm.PropertyChanged += OnVmPropertyChanged;
        // _vm must already be set, because SetupLineGutters runs Recalc at once and reads
        // _vm.EditorFontSize. ActualWidth is still 0 here, so the first relayout enters Narrow.
        SetupLineGutters();
        SetupAdaptiveCoverButtons();
        UseBookPageButton.Click += OnUseBookPageClick;

        var constructed = sw.ElapsedMilliseconds;
        var log = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<CloudBookEditorPage>();
        log.LogInformation(
            "build_timing screen=CloudBookEditorPage vm_ms={VmMs} xaml_ms={XamlMs} total_ms={TotalMs}",
            Math.Round(vmMs, 1),
            Math.Round(xamlMs, 1),
            constructed);

        // With no telemetry the log line above still runs, but the first-load event is skipped.
        if (telemetry is null)
        {
            return;
        }

        void HandleFirstLoad(object? s, RoutedEventArgs a)
        {
            // Unsubscribing itself means the event is sent once per instance, even though the
            // cached page raises Loaded again on later visits.
            Loaded -= HandleFirstLoad;
            ReportBuildTimingOnFirstLoad(telemetry, xamlMs, vmMs);
        }

        Loaded += HandleFirstLoad;
    }

    private void ReportBuildTimingOnFirstLoad(
        Velbelor.Telemetry.IVelbelorTelemetry telemetry,
        double xamlMs,
        double vmMs)
    {
        // Values use the invariant culture so decimal separators do not depend on the user's
        // locale.
        telemetry.TrackEvent("build_timing", new Dictionary<string, string>
        {
            ["screen"] = GetType().Name,
            ["xaml_ms"] = Math.Round(xamlMs, 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["vm_ms"] = Math.Round(vmMs, 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Height or list-mode changes only resize the image. A font size change needs the full
        // relayout, which reapplies the font to all six boxes and rebuilds the gutters.
        if (e.PropertyName is nameof(CloudBookEditorViewModel.EditorImageHeight) or nameof(CloudBookEditorViewModel.IsWideList))
            ApplyImageHeight();
        else if (e.PropertyName is nameof(CloudBookEditorViewModel.EditorFontSize))
            RequestRelayout();
    }

    private void SetupLineGutters()
    {
        _gutterMeasurer.Width = 0;
        _gutterMeasurer.Height = 0;

        // Wire the gutter TextBoxes to measure the target text controls
        WireGutter(QuadChinese, ChineseGutter);
        WireGutter(QuadPinyin, PinyinGutter);
        WireGutter(QuadEnglish, EnglishGutter);
    }

    /// <summary>
    /// Each text box gets a local Recalc that applies the current editor font to the box and its
    /// gutter, then rebuilds the gutter. It runs once now and again on every text or size change.
    /// </summary>
    private void WireGutter(TextBox box, TextBox gutter)
    {
        void Recalc()
        {
            AlmeBex.Controls.BookControlHelpers.ApplyUniformBookTextSetting(box, _vm.EditorFontSize);
            AlmeBex.Controls.BookControlHelpers.ApplyUniformBookTextSetting(gutter, _vm.EditorFontSize);
            UpdateGutter(box, gutter);
            // Each recalculation also queues a full relayout, so every gutter is refreshed again
            // after visual states settle.
            RequestRelayout();
        }

        Recalc();
        box.TextChanged += (_, _) => Recalc();
        box.SizeChanged += (_, _) => Recalc();
    }

    private void UpdateAllGutters()
    {
        UpdateGutter(QuadChinese, ChineseGutter);
        UpdateGutter(QuadPinyin, PinyinGutter);
        UpdateGutter(QuadEnglish, EnglishGutter);
    }

    private void UpdateGutter(TextBox box, TextBox gutter)
    {
        // The line count sets how many numbers the gutter shows. The line height is measured with
        // the box's own font family, weight, style and size so each number lines up with its text
        // line.
        var lineCount = TextLineMetrics.LineCount(box.Text ?? string.Empty);
        // Measure using the same text control font properties so gutter lines align with Textbox lines
        var lineHeight = TextLineMetrics.MeasureAbsoluteLineHeight(
            _gutterMeasurer,
            box.Text ?? string.Empty,
            box.FontFamily,
            box.FontWeight,
            box.FontStyle,
            box.FontSize);
        BookControlHelpers.UpdateTextGutter(gutter, lineCount, lineHeight, BookControlHelpers.PageLineExtraLineSpacingPx);
    }

    private void SetupAdaptiveCoverButtons()
    {
        // "Choose…" is the short label. The full label is the button's current content, or the
        // short text if the content is null.
        ConfigureAdaptiveButton(ChooseCoverButton, "Choose…");

        ChooseCoverButton.SizeChanged += (_, _) =>
        {
            // Label updates wait until the page has loaded, and are skipped while the button is
            // collapsed.
            if (_adaptiveCoverButtonsReady && ChooseCoverButton.Visibility == Visibility.Visible)
            {
                UpdateAdaptiveButtonLabel(ChooseCoverButton);
            }
        };

        UseBookPageButton.SizeChanged += (_, _) =>
        {
            if (_adaptiveCoverButtonsReady && UseBookPageButton.Visibility == Visibility.Visible)
            {
                UpdateAdaptiveButtonLabel(UseBookPageButton);
            }
        };
    }

    /// <summary>
    /// Replaces the button's content with a plain TextBlock label. The label, a collapsed measuring
    /// TextBlock and both texts go into an AdaptiveButtonState stored in the button's Tag, where
    /// UpdateAdaptiveButtonLabel can reach them.
    /// </summary>
    private static void ConfigureAdaptiveButton(Button button, string shortText)
    {
        var fullText = new TextBlock
        {
            Text = button.Content?.ToString() ?? shortText,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Create hidden measurer to determine full text width
        var measurer = new TextBlock
        {
            Text = fullText.Text,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        var label = new TextBlock
        {
            Text = fullText.Text,
            VerticalAlignment = VerticalAlignment.Center
        };

        button.Tag = new AdaptiveButtonState
        {
            Button = button,
            Measurer = measurer,
            Label = label,
            FullText = fullText.Text,
            ShortText = shortText
        };
        button.Content = label;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        // Set before the first label update so later SizeChanged events are also allowed through.
        _adaptiveCoverButtonsReady = true;

        // Only ChooseCoverButton is updated here. UseBookPageButton is updated by its SizeChanged
        // handler.
        UpdateAdaptiveButtonLabel(ChooseCoverButton);

        RequestRelayout();
        UpdateAllGutters();
    }

    private void RequestRelayout()
    {
        // Applying the width state before the image height lets a state change take effect first.
        // The image height is reapplied each time, even when the state is unchanged.
        ApplyWidthState(ActualWidth);
        ApplyImageHeight();

        // Width state can switch between wide and narrow. Re-apply row-height bindings
        // after visual states update so pinyin/backdrop rows keep matching their text font.
        _ = DispatcherQueue?.TryEnqueue(() =>
        {
            BookControlHelpers.ApplyUniformBookTextSetting(QuadChinese, _vm.EditorFontSize);
            BookControlHelpers.ApplyUniformBookTextSetting(ChineseGutter, _vm.EditorFontSize);
            BookControlHelpers.ApplyUniformBookTextSetting(QuadPinyin, _vm.EditorFontSize);
            BookControlHelpers.ApplyUniformBookTextSetting(PinyinGutter, _vm.EditorFontSize);
            BookControlHelpers.ApplyUniformBookTextSetting(QuadEnglish, _vm.EditorFontSize);
            BookControlHelpers.ApplyUniformBookTextSetting(EnglishGutter, _vm.EditorFontSize);
            UpdateAllGutters();
        });
    }

    private void ApplyWidthState(double width)
    {
        var nextState = width >= WideMinWidth
            ? "Wide"
            : "Narrow";
        // Returning early when the state is unchanged stops the recursion: the RequestRelayout
        // below calls back in, finds the same state and stops.
        if (_currentWidthState == nextState)
        {
            return;
        }

        _currentWidthState = nextState;
        // Transitions are off (false), so the state changes at once with no animation.
        VisualStateManager.GoToState(
            this,
            nextState,
            false);

        RequestRelayout();
    }

    private void ApplyImageHeight()
    {
        // In wide-list mode the shared ImageHeightWideList value is used instead of the view
        // model's per-page height. Zero or below means auto height. Other values are clamped to
        // [MinImageHeight, MaxImageHeight], so a value above the maximum shows at MaxImageHeight.
        var h = _vm.IsWideList ? Model.CloudPageEditorState.ImageHeightWideList : _vm.ImageHeight;
        var height = h <= 0
            ? CalculateAutoImageHeight(_vm.IsWideList)
            : Math.Max(CloudPageEditorState.MinImageHeight,
                Math.Min(CloudPageEditorState.MaxImageHeight, h));
        if (QuadImage is not null)
        {
            QuadImage.Height = height;
        }
    }

    private void OnImageResizerPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only a left-button press starts a resize. Other buttons fall through unhandled.
        if (!e.GetCurrentPoint(QuadImageResizer).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Capture keeps move and release events coming to the grip while the pointer is dragged
        // past it.
        QuadImageResizer.CapturePointer(e.Pointer);
        _isResizingImage = true;
        _imageResizeMoved = false;
        _resizeStartY = e.GetCurrentPoint(QuadImageResizer).Position.Y;
        _resizeStartHeight = _vm.IsWideList ? Model.CloudPageEditorState.ImageHeightWideList : _vm.ImageHeight;
        // When the height is auto, the drag starts from the computed auto height, so the first
        // move does not jump from 0.
        if (_resizeStartHeight <= 0)
        {
            _resizeStartHeight = CalculateAutoImageHeight(_vm.IsWideList);
        }
        e.Handled = true;

        _resizeMovedHandler = OnImageResizerPointerMoved;
        _resizeReleasedHandler = OnImageResizerPointerReleased;
        // handledEventsToo is true, so these handlers still run when another element has already
        // marked the event handled.
        QuadImageResizer.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent, _resizeMovedHandler, true);
        QuadImageResizer.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, _resizeReleasedHandler, true);
    }

    /// <summary>
    /// Safe to call more than once: each handler is removed only if still registered, then cleared.
    /// </summary>
    private void EndImageResizeListening()
    {
        if (_resizeMovedHandler is not null)
        {
            QuadImageResizer.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent, _resizeMovedHandler);
            _resizeMovedHandler = null;
        }

        if (_resizeReleasedHandler is not null)
        {
            QuadImageResizer.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, _resizeReleasedHandler);
            _resizeReleasedHandler = null;
        }
    }

    private void OnImageResizerPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_isResizingImage)
        {
            return;
        }

        var deltaY = e.GetCurrentPoint(QuadImageResizer).Position.Y - _resizeStartY;
        // Once past the threshold, the flag stays set for the rest of the gesture. Later small
        // deltas still resize. With a start height of 300 and deltaY of 40, the new height is 340
        // before clamping; a deltaY of 1.5 alone changes nothing.
        if (Math.Abs(deltaY) >= ResizeDragThreshold)
        {
            _imageResizeMoved = true;
        }

        if (!_imageResizeMoved)
        {
            return;
        }

        var newHeight = Math.Max(CloudPageEditorState.MinImageHeight,
            Math.Min(CloudPageEditorState.MaxImageHeight, _resizeStartHeight + deltaY));

        // The view model gets the in-progress height, but it is committed only on release. The
        // image is resized directly here for immediate feedback.
        _vm.SetCurrentImageHeight(newHeight);

        var h = _vm.IsWideList ? Model.CloudPageEditorState.ImageHeightWideList : _vm.ImageHeight;
        QuadImage.Height = h <= 0
            ? CalculateAutoImageHeight(_vm.IsWideList)
            : Math.Max(CloudPageEditorState.MinImageHeight,
                Math.Min(CloudPageEditorState.MaxImageHeight, h));
    }

    private void OnImageResizerPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_isResizingImage)
        {
            return;
        }

        QuadImageResizer.ReleasePointerCapture(e.Pointer);
        EndImageResizeListening();

        // A press and release that never passed the threshold counts as a click and toggles auto
        // height instead of committing.
        if (_imageResizeMoved)
        {
            _vm.CommitCurrentImageHeight();
        }
        else
        {
            _vm.ToggleImageHeightAutoCommand.Execute(null);
        }

        _isResizingImage = false;
        e.Handled = true;
    }

    private void OnImageResizerDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Clears the moved flag and removes the gesture handlers. _isResizingImage is left as it
        // was.
        _imageResizeMoved = false;
        EndImageResizeListening();
        _vm.ToggleImageHeightAutoCommand.Execute(null);
        e.Handled = true;
    }

    private void OnImageResizerKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Up makes the image shorter and Down makes it taller by one step. From auto height, the
        // step is taken from the computed auto height. Each key press commits at once, unlike a
        // drag.
        const double step = Model.CloudPageEditorState.ResizeKeyboardStep;
        var currentHeight = _vm.IsWideList
            ? Model.CloudPageEditorState.ImageHeightWideList
            : _vm.ImageHeight;

        switch (e.Key)
        {
            case VirtualKey.Up:
            {
                double targetHeight;
                if (currentHeight <= 0)
                {
                    targetHeight = Math.Max(CloudPageEditorState.MinImageHeight,
                        CalculateAutoImageHeight(_vm.IsWideList) - step);
                }
                else
                {
                    // Only the lower bound is enforced here. The assignment to QuadImage.Height
                    // below clamps both bounds.
                    targetHeight = Math.Max(CloudPageEditorState.MinImageHeight, currentHeight - step);
                }

                _vm.SetCurrentImageHeight(targetHeight);
                var h = _vm.IsWideList ? Model.CloudPageEditorState.ImageHeightWideList : _vm.ImageHeight;
                QuadImage.Height = h <= 0
                    ? CalculateAutoImageHeight(_vm.IsWideList)
                    : Math.Max(CloudPageEditorState.MinImageHeight,
                        Math.Min(CloudPageEditorState.MaxImageHeight, h));
                _vm.CommitCurrentImageHeight();
                e.Handled = true;
                break;
            }

            case VirtualKey.Down:
            {
                double targetHeight;
                if (currentHeight <= 0)
                {
                    targetHeight = Math.Min(CloudPageEditorState.MaxImageHeight,
                        CalculateAutoImageHeight(_vm.IsWideList) + step);
                }
                else
                {
                    // Only the upper bound is enforced here. With a height of 300 and a step S,
                    // the target is 300 + S, limited to MaxImageHeight.
                    targetHeight = Math.Min(CloudPageEditorState.MaxImageHeight, currentHeight + step);
                }

                _vm.SetCurrentImageHeight(targetHeight);
                var h = _vm.IsWideList ? Model.CloudPageEditorState.ImageHeightWideList : _vm.ImageHeight;
                QuadImage.Height = h <= 0
                    ? CalculateAutoImageHeight(_vm.IsWideList)
                    : Math.Max(CloudPageEditorState.MinImageHeight,
                        Math.Min(CloudPageEditorState.MaxImageHeight, h));
                _vm.CommitCurrentImageHeight();
                e.Handled = true;
                break;
            }

            // Enter and Space act like a click on the grip and toggle auto height.
            case VirtualKey.Enter:
            case VirtualKey.Space:
            {
                _vm.ToggleImageHeightAutoCommand.Execute(null);
                e.Handled = true;
                break;
            }
        }
    }

    private void OnImageResizerPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        SetGripHovered(true);
    }

    private void OnImageResizerPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // During a drag the pointer can leave the grip while still captured, so the highlight
        // stays on until the drag ends.
        if (!_isResizingImage)
        {
            SetGripHovered(false);
        }
    }

    private void SetGripHovered(bool hovered)
    {
        // Both brushes are looked up by key in the application resources. The grip is recoloured
        // only if it exists.
        var brush = hovered
            ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            : (Brush)Application.Current.Resources["ControlStrongFillColorDefaultBrush"];

        if (QuadImageResizerGrip is not null)
        {
            QuadImageResizerGrip.Fill = brush;
        }
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Started here and stopped in OnNavigatedFrom, so each visit to the cached page counts
        // separately.
        _screenUsage.Start();
        _wakeLock.Acquire();

        try
        {
            // Checks run in order and the first match wins. An active session comes first. If a
            // spelling-list request and a story-list request are both set, the spelling list is
            // used. A book-photo mode with neither flag suggests a page. The import-pdf string
            // starts an import. Anything else goes to LoadFromNavigationAsync.
            if (_vm.ShouldLoadFromActiveSession(e.Parameter))
            {
                await _vm.LoadActiveSessionAsync();
                return;
            }

            if (e.Parameter is Model.CloudPageNavigationArgs navArgs && navArgs.OpenAsNewSpellingList)
            {
                if (navArgs.OpenMode == Model.CloudPageOpenMode.FromBookPhoto)
                {
                    await _vm.OpenNewSpellingListFromBookPhotoAsync(navArgs.CloudBookId, navArgs.CloudPageId, navArgs.Language);
                }
                else
                {
                    await _vm.OpenNewSpellingListFromLocalPdfAsync(navArgs.CloudBookId, navArgs.CloudPageId, navArgs.Language);
                }

                return;
            }

            if (e.Parameter is Model.CloudPageNavigationArgs { OpenAsNewStoryList: true } navStoryArgs)
            {
                if (navStoryArgs.OpenMode == Model.CloudPageOpenMode.FromBookPhoto)
                {
                    await _vm.OpenNewStoryListFromBookPhotoAsync(navStoryArgs.CloudBookId, navStoryArgs.CloudPageId);
                }
                else
                {
                    await _vm.OpenNewStoryListFromLocalPdfAsync(navStoryArgs.CloudBookId, navStoryArgs.CloudPageId);
                }

                return;
            }

            if (e.Parameter is Model.CloudPageNavigationArgs navArgs2 &&
                navArgs2.OpenMode == Model.CloudPageOpenMode.FromBookPhoto)
            {
                await _vm.SuggestPageFromBookPhotoAsync(navArgs2.CloudBookId, navArgs2.CloudPageId);
                return;
            }

            if (e.Parameter is string importPath &&
                string.Equals(importPath, ImportPdfParameter, StringComparison.Ordinal))
            {
                // The import starts with no book or page id; both tuple items are null.
                string? bookId = null;
                string? pageId = null;

                await _vm.ImportFromLocalPdfCommand.ExecuteAsync((bookId, pageId));
                return;
            }

            await _vm.LoadFromNavigationAsync(e.Parameter);
        }
        catch (Exception ex)
        {
            // The exception is logged with its page and method name, then rethrown so it still
            // surfaces from this async void handler.
            var log = Ioc.Default.GetRequiredService<IServiceProvider>()
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger<CloudBookEditorPage>();
            log.LogError(ex, "Unhandled exception in CloudBookEditorPage.OnNavigatedTo");
            throw;
        }
    }

    protected override async void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _screenUsage.Stop();
        _wakeLock.Release();
        // Any reading in progress is stopped when leaving, since the cached page stays alive after
        // navigation.
        _vm.StopReadingCommand.Execute(null);
    }

    /// <summary>
    /// Hooked up in the constructor. Failures are logged and rethrown like the navigation handler.
    /// </summary>
    private async void OnUseBookPageClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _vm.UseAlignedBookPhotoAsync();
        }
        catch (Exception ex)
        {
            var log = Ioc.Default.GetRequiredService<IServiceProvider>()
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger<CloudBookEditorPage>();
            log.LogError(ex, "Unhandled exception in CloudBookEditorPage.OnUseBookPageClick");
            throw;
        }
    }

    private async void OnRestoreBookClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog's XamlRoot is the page's, so it opens in the same window. The progress
            // ring sits under the message text.
            var dialog = new ContentDialog
            {
                Title = "Restore book?",
                Content = new StackPanel
                {
                    Spacing = BookControlHelpers.PageSectionGapPx,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Restore this book from the cloud? Your unsaved changes on this device will be overwritten.",
                            TextWrapping = TextWrapping.Wrap,
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        },
                        new LazyProgressRing
                        {
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    }
                },
                PrimaryButtonText = "Restore",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Only the primary Restore button continues. Cancel and any other dismissal return
            // without changes.
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            await _vm.RestoreBookToCloudAsync();
        }
        catch (Exception ex)
        {
            var log = Ioc.Default.GetRequiredService<IServiceProvider>()
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger<CloudBookEditorPage>();
            log.LogError(ex, "Unhandled exception in CloudBookEditorPage.OnRestoreBookClick");
            throw;
        }
    }
}
