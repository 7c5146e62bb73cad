using System.Collections.Generic;

namespace Velbelor.Charting;

/// <summary>
/// How a plot's background grid is drawn. One style is shared by the major and minor gridlines
/// of every axis in the plot.
/// </summary>
public sealed record PlotGridStyle(
    PlotColor Color,
    double Width = 1,
    IReadOnlyList<double>? Dash = null)
{
    /// <summary>
    /// Green gridlines in a steady dash-dot pattern — the chart's default look.
    /// </summary>
    public static PlotGridStyle Default { get; } = new(
        Color: new PlotColor(130, 0, 90, 0),
        Width: 1,
        Dash: new[] { 12d, 4d, 3d, 4d });
}
