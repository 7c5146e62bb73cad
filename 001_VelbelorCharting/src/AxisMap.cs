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
}
