using System.Globalization;
using AlmeBex.Core.Appearance;
using SkiaSharp;
using Velbelor.Charting;
using Velbelor.Charting.Skia;

namespace AlmeBex.Services;

/// <summary>The chart composer's fonts and its bridges from the reading scheme's chart inks to the chart library.</summary>
public static partial class ChartComposer
{
    /// <summary>The tick labels' family (OCR-A condensed); fontconfig stands in a system face where it isn't installed.</summary>
    private const string OcraCondensed = "OCR A Std Condensed";

    /// <summary>The theme's foreground class: white on the dark theme, black on the light one.</summary>
    private static SKColor ChartForeground(PlotTheme theme)
        => PlotTheme.Resolve(theme) is PlotTheme.Dark ? SKColors.White : SKColors.Black;

    /// <summary>Frames and rims the chart in <paramref name="ink"/>'s axis ink; a null ink keeps the theme's.</summary>
    public static PlotLayerBuilder WithChartInk(this PlotLayerBuilder layers, ChartInk ink)
        => ink is null ? layers : layers.WithChromeColors(Color(ink.Axis), Color(ink.Axis));

    /// <summary>Frames the chart in the first ink's axis ink and rims its plot in the second's.</summary>
    public static PlotLayerBuilder WithChartInkComparison(this PlotLayerBuilder layers, (ChartInk First, ChartInk Second) pair)
        => layers.WithChromeColors(Color(pair.First.Axis), Color(pair.Second.Axis));

    /// <summary>Draws the chart's background, text and axes in <paramref name="ink"/>; a null ink keeps the theme's.</summary>
    public static PlotDefinition WithChartInk(this PlotDefinition definition, ChartInk ink)
        => ink is null
            ? definition
            : definition.WithInk(new PlotInk(Color(ink.Text), Color(ink.MutedText), Color(ink.Axis)), Color(ink.Background));

    /// <summary>
    /// Draws the compared lines: the first series (the original reading) in the first ink's muted ink, the
    /// second in the second's (mid tones that read on light and dark backgrounds alike); series with
    /// colours of their own keep them.
    /// </summary>
    public static PlotDefinition WithChartInkComparison(this PlotDefinition definition, (ChartInk First, ChartInk Second) pair)
        => definition.WithSeriesColors([Color(pair.First.MutedText), Color(pair.Second.MutedText)]);

    extension(DateAxisPlan)
    {
        /// <summary>The date axis spanning <paramref name="points"/>, whose x values are day numbers.</summary>
        public static DateAxisPlan For(IEnumerable<PlotPoint> points, CultureInfo culture)
            => ChartDateAxis.Plan(points.Select(point => point.X), culture);
    }

    private static PlotColor Color(string hex)
    {
        var c = SKColor.Parse(hex);
        return new PlotColor(c.Alpha, c.Red, c.Green, c.Blue);
    }
}
