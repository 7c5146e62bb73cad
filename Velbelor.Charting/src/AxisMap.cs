namespace Velbelor.Charting;

/// <summary>
/// Data-to-pixel transformation for one axis.
/// </summary>
internal sealed class AxisMap
{
    private readonly AxisScale _scale;
    private readonly double _dataMin;
    private readonly double _dataMax;
    private readonly double _tMin;
    private readonly double _tMax;
    private readonly float _pxLow;
    private readonly float _pxHigh;
    private readonly bool _invert;
    private readonly double? _minTickStep;
    private readonly TickPlan? _plan;
    private IReadOnlyList<double>? _tickValues;
    private int? _divisions;

    private AxisMap(
        AxisScale scale, double dataMin, double dataMax,
        float pxStart, float pxEnd, bool invert,
        double? minTickStep = null,
        TickPlan? plan = null)
    {
        _scale = scale;
        _dataMin = dataMin;
        _dataMax = dataMax;
        // On a log scale the range is stored as log10 of the bounds, so both bounds must be
        // positive: a zero bound becomes negative infinity and a negative one becomes NaN.
        _tMin = scale == AxisScale.Log ? Math.Log10(dataMin) : dataMin;
        _tMax = scale == AxisScale.Log ? Math.Log10(dataMax) : dataMax;
        _pxLow = pxStart;
        _pxHigh = pxEnd;
        _invert = invert;
        _minTickStep = minTickStep;
        _plan = plan;
    }

    /// <summary>
    /// Maps <paramref name="axis"/> onto the pixels from <paramref name="pxStart"/> (its low end)
    /// to <paramref name="pxEnd"/>. Bounds the axis leaves open come from the data and the axis'
    /// own tick values, widened to whole ticks.
    /// </summary>
    public static AxisMap For(PlotAxis axis, IEnumerable<double> data, float pxStart, float pxEnd)
    {
        var log = axis.Scale == AxisScale.Log;
        var values = data.Concat(axis.TickValues ?? [])
            .Where(v => double.IsFinite(v) && (!log || v > 0)).ToList();
        var min = axis.Min ?? (values.Count > 0 ? values.Min() : log ? 1 : 0);
        var max = axis.Max ?? (values.Count > 0 ? values.Max() : min);
        if (max <= min)
        {
            (min, max) = log ? (min / 10, min * 10) : (min - 1, min + 1);
        }

        var plan = axis.TickValues is null ? TickPlan.For(min, max, axis.Scale, axis.MinTickStep) : null;
        if (plan is not null)
        {
            min = axis.Min ?? Math.Min(min, plan.Values[0]);
            max = axis.Max ?? Math.Max(max, plan.Values[^1]);
        }

        return new AxisMap(axis.Scale, min, max, pxStart, pxEnd, axis.Reversed, axis.MinTickStep, plan)
        {
            _tickValues = axis.TickValues,
            _divisions = axis.Divisions,
        };
    }

    /// <summary>The major ticks within the range.</summary>
    public IReadOnlyList<double> Ticks
        => (_tickValues ??= (_plan ?? TickPlan.For(_dataMin, _dataMax, _scale, _minTickStep)).Values)
            .Where(Contains).ToList();

    /// <summary>The ticks that split each major step into <see cref="PlotAxis.Divisions"/> parts
    /// (2 on a linear axis, none on a log axis, by default).</summary>
    public IEnumerable<double> MinorTicks()
    {
        var divisions = _divisions ??= _scale == AxisScale.Log ? 1 : 2;
        var ticks = Ticks;
        for (var i = 1; i < ticks.Count; i++)
        {
            var (a, b) = (Transform(ticks[i - 1]), Transform(ticks[i]));
            for (var k = 1; k < divisions; k++)
            {
                var t = a + (b - a) * k / divisions;
                yield return _scale == AxisScale.Log ? Math.Pow(10, t) : t;
            }
        }
    }

    public bool Contains(double value)
        => value >= _dataMin - (_dataMax - _dataMin) * 1e-9 && value <= _dataMax + (_dataMax - _dataMin) * 1e-9;

    /// <summary>The pixel of <paramref name="value"/>; NaN for a non-positive value on a log axis.</summary>
    public float Map(double value)
    {
        var f = (Transform(value) - _tMin) / (_tMax - _tMin);
        return (float)(_invert ? _pxHigh - f * (_pxHigh - _pxLow) : _pxLow + f * (_pxHigh - _pxLow));
    }

    private double Transform(double value) => _scale == AxisScale.Log ? Math.Log10(value) : value;
}
