using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace AlmeBex.Services;

/// <summary>An element's width as drawn against the width its content asks for.</summary>
internal static class Native
{
    /// <summary>The width the layout gave the element.</summary>
    public static double RenderedWidth(FrameworkElement element) => element.ActualWidth;

    /// <summary>
    /// The width the element asks for when nothing limits it across, without its margins.
    /// Wrapping text folds onto more lines in whatever width it gets, so its natural width is
    /// its rendered width.
    /// </summary>
    public static double NaturalWidth(FrameworkElement element)
    {
        if (element is TextBlock { TextWrapping: not TextWrapping.NoWrap }
            or RichTextBlock { TextWrapping: not TextWrapping.NoWrap })
            return element.ActualWidth;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = element.DesiredSize.Width - element.Margin.Left - element.Margin.Right;
        // The next layout pass measures it again at the size its parent gives it.
        element.InvalidateMeasure();
        return width;
    }
}
