/*
 * Immutable all-time spelling totals; only AverageMark may be null.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingAllTimeReport(
    int TotalSessions,
    double? AverageMark,
    int PracticeDays,
    int LongestStreakDays);
