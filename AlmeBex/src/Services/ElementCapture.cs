using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

/// <summary>Whether an element can be rendered into a bitmap.</summary>
internal static class ElementCapture
{
    /// <summary>
    /// Loaded and laid out with an area: a render of anything else comes back empty.
    /// </summary>
    public static bool Capturable(FrameworkElement element) =>
        element.IsLoaded && element.ActualWidth > 0 && element.ActualHeight > 0;
}
