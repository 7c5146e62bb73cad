namespace Velbelor.Charting;

/// <summary>
/// A full-plot-width/height reference line at a data value — a threshold, target, or zero
/// baseline. Exactly one of <see cref="X"/> or <see cref="Y"/> must be set; the line is
/// horizontal when <see cref="Y"/> is set and vertical when <see cref="X"/> is set.
/// </summary>
public sealed record ReferenceLine(
    string Label,
    double? X = null,
    double? Y = null,
    PlotColor? Color = null,
    bool Dashed = true);
