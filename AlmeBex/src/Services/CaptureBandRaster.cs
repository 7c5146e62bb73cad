using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace AlmeBex.Services;

/// <summary>The raster a report's bands are cut from: the capture root rendered whole.</summary>
internal static class CaptureBandRaster
{
    /// <summary>The x:Name of the control that shows a band while it is captured; it is never captured itself.</summary>
    public const string BandCaptureControlName = "bandCaptureHost";

    /// <summary>
    /// Whether the element, carried through its transforms into the capture root, lands on the
    /// root's raster with an area, so a band cut from the root holds it beside its neighbours.
    /// </summary>
    public static bool TransformCoversNeighbour(FrameworkElement element, FrameworkElement captureRoot)
    {
        var bounds = element.TransformToVisual(captureRoot)
            .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return bounds.Width > 0 && bounds.Height > 0
            && bounds.Left < captureRoot.ActualWidth && bounds.Right > 0
            && bounds.Top < captureRoot.ActualHeight && bounds.Bottom > 0;
    }
}
