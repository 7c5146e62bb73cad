using System;
using System.Collections.Generic;

namespace Velbelor.Charting;

/// <summary>
/// Configuration for one axis: its title, scale, explicit range or tick values, custom tick
/// spacing, and tick formatter. Leave <see cref="Min"/>/<see cref="Max"/> null for automatic
/// scaling from the plotted data; <see cref="TickValues"/> overrides the automatically chosen
/// tick positions entirely.
/// </summary>
public sealed record PlotAxis(
    string Title,
    AxisScale Scale = AxisScale.Linear,
    double? Min = null,
    double? Max = null,
    Func<double, string>? TickFormatter = null,
    double? MinTickStep = null)
{
    /// <summary>
    /// Draws the axis with its domain ordered from its largest value to its smallest — e.g. a
    /// depth axis whose shallowest reading sits at the anchor corner and whose largest is at the
    /// opposite end.
    /// </summary>
    public bool Reversed { get; init; }

    /// <summary>
    /// Explicit tick positions in axis units. When provided, these values replace the
    /// automatically chosen tick positions. The array should be ascending.
    /// </summary>
    public IReadOnlyList<double>? TickValues { get; init; }

    /// <summary>
    /// Divides each axis step into this many minor tick intervals. Null falls back to a
    /// per-scale default.
    /// </summary>
    public int? Divisions { get; init; }
}
