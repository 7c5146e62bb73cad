using System;
using System.Collections.Generic;

namespace AlmeBex.Core.Spelling;

/// <summary>One retained target sequence, optionally paired with its prepared section.</summary>
public sealed record SpellingResultSeries(
    int SectionIndex,
    string ListLabel,
    SpellingResultSource Source,
    int ColorIndex,
    IReadOnlyList<SpellingResultPoint> Points);

/// <summary>
/// Prepared plot data for the Spelling results screen. <see cref="ListCount"/> and
/// <see cref="OmittedListCount"/> are the single source for the truthful limit caption.
/// </summary>
public sealed record SpellingResultsPlotModel(
    IReadOnlyList<SpellingResultSeries> Series,
    int ListCount,
    int OmittedListCount,
    DateOnly? FirstDate,
    DateOnly? LastDate)
{
    /// <summary>
    /// Shared empty model: no series, zero counts, no dates, and HasSeries is false.
    /// </summary>
    public static readonly SpellingResultsPlotModel Empty = new(
        [],
        0,
        0,
        FirstDate: null,
        LastDate: null);

    /// <summary>
    /// Reads only Series, so it never consults ListCount or OmittedListCount.
    /// </summary>
    public bool HasSeries => Series.Count > 0;
}
