using System.Collections.Generic;

namespace Velbelor.Charting;

/// <summary>
/// Everything needed to draw one plot onto a
/// <see cref="IPlotRenderTarget"/>: a title, optional subtitle, the x and y axes, the series to
/// draw, optional reference lines, and whether to show the legend and grid.
/// </summary>
public sealed record PlotSpec(
    string Title,
    PlotAxis XAxis,
    PlotAxis YAxis,
    IReadOnlyList<PlotSeries> Series,
    IReadOnlyList<ReferenceLine>? ReferenceLines = null,
    string? Subtitle = null,
    bool ShowLegend = true,
    bool ShowGrid = true,
    PlotGridStyle? GridStyle = null)
{
    /// <summary>Where the legend is placed on the plot.</summary>
    public LegendPlacement LegendPlacement { get; init; }
}
