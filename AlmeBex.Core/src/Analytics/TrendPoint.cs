using System;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// One bucket of the progress sparkline. <see cref="Label"/> is the short tick the chart
/// prints under it (<c>"5"</c>, <c>"14 Mar"</c>) — bucket granularity already appears on
/// screen, so the axis cannot say it again as <c>"Day 2"</c>.
/// </summary>
public sealed record TrendPoint(
    DateOnly BucketStart,
    string Label,
    int SessionCount,
    int ScoredSessionCount,
    double? AverageAccuracyPct,
    double? BestAccuracyPct);
