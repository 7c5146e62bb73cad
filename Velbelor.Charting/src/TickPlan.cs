namespace Velbelor.Charting;

/// <summary>Major tick positions chosen for an axis range.</summary>
internal sealed record TickPlan(IReadOnlyList<double> Values)
{
    /// <summary>
    /// About five "nice" ticks (steps of 1, 2 or 5 times a power of ten, or whole decades on a
    /// log scale) from at or below <paramref name="min"/> to at or above <paramref name="max"/>,
    /// e.g. 0.3 to 9.2 gives 0, 2, 4, 6, 8, 10.
    /// </summary>
    public static TickPlan For(double min, double max, AxisScale scale, double? minStep)
    {
        var values = new List<double>();
        if (scale == AxisScale.Log)
        {
            var low = Math.Floor(Math.Log10(min));
            var high = Math.Ceiling(Math.Log10(max));
            var decades = Math.Max(1, Math.Ceiling((high - low) / 6));
            for (var e = low; e <= high; e += decades)
            {
                values.Add(Math.Pow(10, e));
            }

            return new TickPlan(values);
        }

        var raw = (max - min) / 5;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var norm = raw / magnitude;
        var step = (norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10) * magnitude;
        step = Math.Max(step, minStep ?? 0);
        var first = Math.Floor(min / step);
        var last = Math.Ceiling(max / step);
        for (var i = first; i <= last; i++)
        {
            values.Add(Math.Round(i * step, 12));
        }

        return new TickPlan(values);
    }
}
