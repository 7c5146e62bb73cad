using System.Collections.Generic;
using System.Globalization;

namespace AlmeBex.Core.Appearance;

/// <summary>
/// One day-span axis, fully decided. Every ordinate is a day number; the view converts
/// only to draw.
/// </summary>
public sealed record DateAxisPlan(
    double Min,
    double Max,
    IReadOnlyList<DateTick> Ticks,
    DateTickStyle Style,
    string Pattern)
{
    /// <summary>The axis title: the unit the ticks step in.</summary>
    public string AxisTitle => Style switch
    {
        DateTickStyle.Year => "Year",
        DateTickStyle.Month => "Month",
        _ => "Date",
    };
}

/// <summary>One tick of a date axis: its day number and its label.</summary>
public readonly record struct DateTick(double Value, string Label);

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

    /// <summary>Candidate day and month steps, in ascending order.</summary>
    private static readonly int[] DayStepDays = [1, 2, 7, 14];
    private static readonly int[] MonthStepMonths = [1, 2, 3, 6];

    /// <summary>
    /// Ticks for the span of <paramref name="days"/> (day numbers, <see cref="DateOnly.DayNumber"/>):
    /// the largest step of days, months or years that still gives at least
    /// <see cref="PreferredMinLabels"/> ticks, each labelled in <paramref name="culture"/>.
    /// </summary>
    public static DateAxisPlan Plan(IEnumerable<double> days, CultureInfo culture)
    {
        var values = days.Where(double.IsFinite).ToList();
        var today = DateOnly.FromDateTime(DateTime.Today).DayNumber;
        var first = DateOnly.FromDayNumber((int)Math.Floor(values.Count > 0 ? values.Min() : today));
        var last = DateOnly.FromDayNumber((int)Math.Ceiling(values.Count > 0 ? values.Max() : today));
        var spanDays = last.DayNumber - first.DayNumber;

        List<DateOnly> ticks;
        DateTickStyle style;
        string pattern;
        if (spanDays / 7 < PreferredMinLabels * 2)
        {
            var step = DayStepDays.LastOrDefault(s => spanDays / s >= PreferredMinLabels, 1);
            ticks = Steps(first, last, d => d.AddDays(step));
            (style, pattern) = (DateTickStyle.Day, culture.DateTimeFormat.MonthDayPattern);
        }
        else if (spanDays / 365 < PreferredMinLabels)
        {
            var months = (last.Year - first.Year) * 12 + last.Month - first.Month;
            var step = MonthStepMonths.LastOrDefault(s => months / s >= PreferredMinLabels, 1);
            ticks = Steps(new DateOnly(first.Year, first.Month, 1), last, d => d.AddMonths(step));
            (style, pattern) = (DateTickStyle.Month, culture.DateTimeFormat.YearMonthPattern);
        }
        else
        {
            var step = YearStepYears.LastOrDefault(s => (last.Year - first.Year) / s >= PreferredMinLabels, 1);
            ticks = Steps(new DateOnly(first.Year - first.Year % step, 1, 1), last, d => d.AddYears(step));
            (style, pattern) = (DateTickStyle.Year, "yyyy");
        }

        return new DateAxisPlan(
            Math.Min(first.DayNumber, ticks[0].DayNumber),
            last.DayNumber,
            ticks.Select(d => new DateTick(d.DayNumber, d.ToString(pattern, culture))).ToList(),
            style,
            pattern);
    }

    private static List<DateOnly> Steps(DateOnly start, DateOnly last, Func<DateOnly, DateOnly> next)
    {
        var ticks = new List<DateOnly>();
        for (var d = start; d <= last; d = next(d))
        {
            ticks.Add(d);
        }

        return ticks;
    }
}

/// <summary>
/// A data-range axis, fully decided: its bounds and its ticks.
/// </summary>
public sealed record ValueAxisPlan(
    double Min,
    double Max,
    IReadOnlyList<double> Ticks);
