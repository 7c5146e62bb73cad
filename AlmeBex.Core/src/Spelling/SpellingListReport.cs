/*
 * Immutable per-list spelling summary; both marks may be null, SessionsCount cannot.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingListReport(
    int ListNo,
    SpellingListCadence Cadence,
    double? AverageMark,
    double? BestMark,
    int SessionsCount);
