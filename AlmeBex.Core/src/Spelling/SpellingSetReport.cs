/*
 * Immutable set-level summary that bundles per-week list reports with overall totals and trend.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingSetReport(
    IReadOnlyList<SpellingListReport> Weeks,
    double? AverageMark,
    SpellingTrend Trend,
    int TotalSessions,
    int ListsWithFullCadence,
    int TotalLists);
