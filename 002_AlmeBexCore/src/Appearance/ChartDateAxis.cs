using System.Collections.Generic;

namespace AlmeBex.Core.Appearance;

/// <summary>
/// One day-span axis, fully decided. Every ordinate is a day number; the view converts
/// only to draw.
/// </summary>
public sealed record DateAxisPlan(
    double Min,
    double Max,
    IReadOnlyList<double> Ticks,
    DateTickStyle Style,
    string Pattern);

/// <summary>
/// Natural "nice" ticks on day-number axes.
/// </summary>
public static class ChartDateAxis
{
    public const double LabelGapPx = 12d;
    public const int PreferredMinLabels = 4;

    /// <summary>
    /// Candidate year steps in ascending order. After 200 the list goes to 250, then 500, rather
    /// than keeping the 1-2-5 pattern.
    /// </summary>
    private static readonly int[] YearStepYears = [1, 2, 5, 10, 20, 50, 100, 200, 250, 500];
}

/// <summary>
/// A data-range axis, fully decided: its bounds and its ticks.
/// </summary>
public sealed record ValueAxisPlan(
    double Min,
    double Max,
    IReadOnlyList<double> Ticks);
