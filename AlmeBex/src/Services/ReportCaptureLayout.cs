using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

/// <summary>
/// One report layout per output medium: structure depends only on the medium, never
/// on the device, and disposing the scope restores the element's previous width.
/// </summary>
internal static class ReportCaptureLayout
{
    /// <summary>
    /// Fixed layout width in effective pixels, independent of the device.
    /// </summary>
    public const double CanonicalWidthEpx = 760;

    private sealed class Scope : IDisposable
    {
        private readonly FrameworkElement _element;
        private readonly object? _previousLocal;
        private bool _restored;

        public Scope(FrameworkElement element, object? previousLocal)
        {
            _element = element;
            _previousLocal = previousLocal;
        }

        public void Dispose()
        {
            if (_restored)
                return;
            _restored = true;
            // No previous local width means clearing, so a styled or default width applies again.
            if (_previousLocal == DependencyProperty.UnsetValue)
                _element.ClearValue(FrameworkElement.WidthProperty);
            else
                _element.SetValue(FrameworkElement.WidthProperty, _previousLocal);
        }
    }
}
