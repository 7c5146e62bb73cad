using System.Collections.Generic;

namespace Velbelor.Charting;

/// <summary>A platform-independent RGBA colour (channels 0–255).</summary>
public readonly record struct PlotColor(byte A, byte R, byte G, byte B)
{
    /// <summary>Publication qualitative palette — blue.</summary>
    public static readonly PlotColor Blue = new(255, 31, 119, 180);
    /// <summary>Publication qualitative palette — orange.</summary>
    public static readonly PlotColor Orange = new(255, 255, 127, 14);
    /// <summary>Publication qualitative palette — green.</summary>
    public static readonly PlotColor Green = new(255, 44, 160, 44);
    /// <summary>Publication qualitative palette — red.</summary>
    public static readonly PlotColor Red = new(255, 214, 39, 40);
    /// <summary>Publication qualitative palette — purple.</summary>
    public static readonly PlotColor Purple = new(255, 148, 103, 189);
    /// <summary>Publication qualitative palette — neutral grey.</summary>
    public static readonly PlotColor Grey = new(255, 127, 127, 127);
    /// <summary>Opaque black.</summary>
    public static readonly PlotColor Black = new(255, 0, 0, 0);

    /// <summary>Ordered default palette used for series colouring.</summary>
    public static readonly IReadOnlyList<PlotColor> Palette = new[] { Blue, Orange, Green, Red, Purple, Grey, Black };
}

/// <summary>The visual style of a plotted series.</summary>
public enum SeriesStyle { Markers, Line, LineWithMarkers, Bars }

/// <summary>The marker glyph used when a series draws markers.</summary>
public enum MarkerShape { Circle, Square, Triangle, Diamond, Cross, Plus }

/// <summary>The orientation of bars in a <see cref="SeriesStyle.Bars"/> series.</summary>
public enum BarOrientation
{
    /// <summary>
    /// Bars grow upward or downward from the baseline. <see cref="PlotPoint.X"/> is each bar's
    /// category position on the horizontal axis and <see cref="PlotPoint.Y"/> its height.
    /// </summary>
    Vertical,

    /// <summary>
    /// Bars grow leftward or rightward from the baseline. <see cref="PlotPoint.X"/> is the bar
    /// end's distance from the baseline on the horizontal axis and <see cref="PlotPoint.Y"/> is
    /// each bar's category position on the vertical axis.
    /// </summary>
    Horizontal,
}

/// <summary>
/// One series: a named sequence of <see cref="PlotPoint"/>s rendered with a consistent style.
/// Multiple series can share a plot; each may use a different style, colour, and marker.
/// A series with an empty <see cref="Points"/> collection is skipped on render (its name can
/// still appear in the legend).
/// </summary>
public sealed record PlotSeries(
    string Name,
    IReadOnlyList<PlotPoint> Points,
    SeriesStyle Style = SeriesStyle.Markers,
    PlotColor? Color = null,
    MarkerShape Marker = MarkerShape.Circle,
    double LineThickness = 2,
    double MarkerSize = 5,
    double BarWidth = 0.8,
    double BarBaseline = 0,
    BarOrientation BarOrientation = BarOrientation.Vertical,
    PlotColor? BarOutline = null,
    double BarOutlineThickness = 1)
{
    /// <summary>Optional symbol name for the series' markers.</summary>
    public string? Symbol { get; init; }

    /// <summary>Optional per-point style overrides.</summary>
    public IReadOnlyList<PlotPointStyle>? PointStyles { get; init; }

    /// <summary>Optional line type name for the series' line.</summary>
    public string? LineType { get; init; }
}

/// <summary>Style overrides for a single plotted point.</summary>
public readonly record struct PlotPointStyle(PlotColor? Color = null, string? Symbol = null);
