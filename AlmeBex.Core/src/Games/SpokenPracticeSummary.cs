/*
 * Defines an immutable record of spoken totals, correct count and accuracy percentage.
 */
namespace AlmeBex.Core.Games;

public static class SpokenPracticeSummary
{
    public readonly record struct Summary(int SpokenTotal, int SpokenCorrect, double AccuracyPct);
}
