using System.Collections.Generic;

namespace AlmeBex.Core.Spelling;

/// <summary>
/// Deterministic local helpers for the Spelling results plot. They have no UI or recorder dependency
/// so the no-cap cutoff, source order, and local-day coalescing can be tested before any recorder work.
/// </summary>
public static class SpellingResultsPlot
{
    /// <summary>
    /// Zero is the default list cap.
    /// </summary>
    public const int DefaultListCap = 0;

    /// <summary>
    /// Order in which sources are listed; Dictated comes first and BookTest last, so reordering
    /// this list changes that order.
    /// </summary>
    public static readonly IReadOnlyList<SpellingResultSource> SourceOrder =
    [
        SpellingResultSource.Dictated,
        SpellingResultSource.Practice,
        SpellingResultSource.ListTest,
        SpellingResultSource.RandomTest,
        SpellingResultSource.SectionTest,
        SpellingResultSource.BookTest,
    ];
}
