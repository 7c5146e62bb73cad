using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AlmeBex.Controls;

namespace AlmeBex.Services;

/// <summary>
/// Print-time <see cref="Image"/> sizing: local <c>Width</c>/<c>MaxWidth</c>/<c>Height</c>
/// values taken from each image's decoded pixel size, each previous local value recorded
/// so that <see cref="Scope"/> can put it back. Run for the print render only, inside a
/// <see cref="ReportCaptureLayout"/> scope. The pickers
/// (<see cref="IReportAttachmentPicker"/>, <see cref="ReadingCoverPicker"/>) are sized
/// through their inner image.
/// </summary>
internal static class PrintImageWidth
{
    /// <summary>
    /// PreviousLocal is what ReadLocalValue returned. UnsetValue means there was no local value.
    /// </summary>
    private readonly record struct Edit(DependencyObject Target, DependencyProperty Property, object? PreviousLocal);

    /// <summary>
    /// Pre-order walk, so a parent's edits are recorded before its children's.
    /// </summary>
    private static void Collect(DependencyObject? node, List<Edit> edits)
    {
        if (node is null)
            return;
        if (node is FrameworkElement element)
            Apply(element, edits);
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            Collect(VisualTreeHelper.GetChild(node, i), edits);
    }

    private static void Apply(FrameworkElement element, List<Edit> edits)
    {
        // No return here: a picker that is itself an Image still goes through the checks below.
        if (element is IReportAttachmentPicker { DisplayImage: { } picked })
            ApplyPrintSize(picked, edits);
        // The cover picker returns before the plain-Image checks once its inner image is sized.
        if (element is ReadingCoverPicker { CoverImage: { } inner })
        {
            ApplyPrintSize(inner, edits);
            return;
        }
        // Only images with a decoded bitmap of positive pixel width are touched.
        if (element is not Image { Source: BitmapSource { PixelWidth: > 0 } source } image)
            return;
        switch (image)
        {
            // Images already at least the print canvas width are left as they are.
            case { Width: >= PrintExport.PrintCanvasEpx }:
                return;
            // Non-stretched images get their exact pixel width.
            case { HorizontalAlignment: not HorizontalAlignment.Stretch }:
                Set(edits, image, FrameworkElement.WidthProperty, (double)source.PixelWidth);
                return;
            // Stretched images are capped at their pixel width so print never scales them past
            // native size.
            case { MaxWidth: >= PrintExport.PrintCanvasEpx }:
                Set(edits, image, FrameworkElement.MaxWidthProperty, (double)source.PixelWidth);
                return;
            default:
                Set(edits, image, FrameworkElement.MaxWidthProperty, (double)source.PixelWidth);
                return;
        }
    }

    private static void ApplyPrintSize(FrameworkElement element, List<Edit> edits)
    {
        if (element is not Image { Source: BitmapSource { PixelWidth: > 0, PixelHeight: > 0 } source })
            return;
        Set(edits, element, FrameworkElement.WidthProperty, (double)source.PixelWidth);
        // ActualWidth still reflects the last layout, not the Width just set. Height is pinned
        // only when that width differs from the pixel width.
        if (!element.ActualWidth.CloseTo(source.PixelWidth))
            Set(edits, element, FrameworkElement.HeightProperty, (double)source.PixelHeight);
    }

    private static void Set(
        List<Edit> edits, DependencyObject target, DependencyProperty property, object value)
    {
        // Captured before the set so Scope can restore it.
        var previous = target.ReadLocalValue(property);
        edits.Add(new Edit { Target = target, Property = property, PreviousLocal = previous });
        target.SetValue(property, value);
    }

    /// <summary>
    /// Dispose runs once. Later calls do nothing.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly List<Edit> _edits;
        private bool _restored;

        public Scope(List<Edit> edits) => _edits = edits;

        public void Dispose()
        {
            if (_restored)
                return;
            _restored = true;
            // In reverse: the wrapped sizers are wrapped innermost-last and their
            // saves captured the outer one's sizes — unwinding in order would put a
            // wrapper's own pre-print width back on its way to its sizer.
            for (var i = _edits.Count - 1; i >= 0; i--)
            {
                var (target, property, previousLocal) = _edits[i];
                // A missing local value is cleared rather than set, so styled or inherited values
                // apply again.
                if (previousLocal == DependencyProperty.UnsetValue)
                    target.ClearValue(property);
                else
                    target.SetValue(property, previousLocal);
            }
        }
    }
}
