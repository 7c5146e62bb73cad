/*
 * Holds an empty control until its nearest ScrollViewer ancestor scrolls it within reach, then
 * builds DeferredTemplate one time and shows the result as Content. Checks are started by loading,
 * by a template change, and by the scroller's ViewChanged and SizeChanged events. Repeated
 * requests are merged into one dispatcher callback. Realizing detaches from the scroller and
 * clears the template, so later events do nothing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Controls;

/// <summary>
/// Defers materialising its heavy content until the surrounding <see cref="ScrollViewer"/>
/// scrolls near it, then builds the inner template once.
/// </summary>
public sealed class DeferredContent : ContentControl
{
    public static readonly DependencyProperty DeferredTemplateProperty =
        DependencyProperty.Register(
            nameof(DeferredTemplate),
            typeof(DataTemplate),
            typeof(DeferredContent),
            new PropertyMetadata(null, OnDeferredTemplateChanged));

    /// <summary>
    /// The assumed height of the unbuilt content. The near test treats the control as at least this
    /// tall.
    /// </summary>
    public static readonly DependencyProperty PlaceholderHeightProperty =
        DependencyProperty.Register(
            nameof(PlaceholderHeight),
            typeof(double),
            typeof(DeferredContent),
            new PropertyMetadata(600.0));

    public DataTemplate DeferredTemplate
    {
        get => (DataTemplate) GetValue(DeferredTemplateProperty);
        set => SetValue(DeferredTemplateProperty, value);
    }

    public double PlaceholderHeight
    {
        get => (double) GetValue(PlaceholderHeightProperty);
        set => SetValue(PlaceholderHeightProperty, value);
    }

    /// <summary>
    /// Goes from false to true once and is never reset.
    /// </summary>
    public bool IsRealized { get; private set; }

    private ScrollViewer _scroller;

    public DeferredContent()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private static void OnDeferredTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (DeferredContent) d;

        if (!self.IsRealized)
        {
            self.QueueCheck();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var parent = VisualTreeHelper.GetParent(this);
        // Finds the nearest ScrollViewer ancestor. If there is none, automatic realizing never
        // happens and only a direct Realize call builds the content.
        while (parent != null && parent is not ScrollViewer)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        _scroller = parent as ScrollViewer;

        if (_scroller == null || IsRealized)
        {
            return;
        }

        _scroller.ViewChanged += OnScrollerViewChanged;
        _scroller.SizeChanged += OnScrollerSizeChanged;

        QueueCheck();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

    private void Detach()
    {
        if (_scroller != null)
        {
            _scroller.ViewChanged -= OnScrollerViewChanged;
            _scroller.SizeChanged -= OnScrollerSizeChanged;
            _scroller = null;
        }
    }

    private void OnScrollerViewChanged(object sender, ScrollViewerViewChangedEventArgs e) => CheckNear();

    private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e) => CheckNear();

    /// <summary>
    /// Set while a CheckNear call is waiting on the dispatcher, so QueueCheck never enqueues a
    /// second one.
    /// </summary>
    private bool _queued;

    private void QueueCheck()
    {
        if (_queued || IsRealized)
        {
            return;
        }

        _queued = true;

        DispatcherQueue.TryEnqueue(CheckNear);
    }

    private void CheckNear()
    {
        try
        {
            _queued = false;

            if (IsRealized || DeferredTemplate == null || _scroller == null)
            {
                return;
            }

            var viewportHeight = _scroller.ViewportHeight;

            // Before layout the viewport height can be zero. Skipping here is harmless because a
            // later SizeChanged or ViewChanged event checks again.
            if (viewportHeight <= 0)
            {
                return;
            }

            var transform = TransformToVisual(_scroller);
            var top = transform.TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            var bottom = top + Math.Max(ActualHeight, PlaceholderHeight);
            // For example, with a 500 viewport the lookahead is max(500, 640) = 640. A top of 1200
            // is past 500 + 640 = 1140, so the control stays deferred. A top of 1100 realizes it.
            var lookahead = Math.Max(viewportHeight, 640);

            if (bottom < -lookahead || top > viewportHeight + lookahead)
            {
                return;
            }

            Realize();
        }
        catch (Exception ex)
        {
            _ = AlmeBex.Core.Telemetry.DiagnosticsService.ReportExceptionAsync(ex);
        }
    }

    public void Realize()
    {
        if (IsRealized || DeferredTemplate == null)
        {
            return;
        }

        // The flag is set before the template is cleared. Clearing it runs
        // OnDeferredTemplateChanged, and that handler must skip queuing another check.
        IsRealized = true;
        Detach();

        var template = DeferredTemplate;
        DeferredTemplate = null;

        // Builds the template's content once. The template reference itself has already been
        // released above.
        Content = template.LoadContent();
    }
}
