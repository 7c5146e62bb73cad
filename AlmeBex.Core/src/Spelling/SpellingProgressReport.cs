namespace AlmeBex.Core.Spelling;

public static class SpellingProgressReport
{
    // Words whose average effective mark falls below this percentage count as weak words.
    public const double WeakWordThreshold = 70d;

    // Percentage points a set's recent average must move either way to count as a change.
    public const double TrendTolerance = 2d;

    /// <summary>
    /// Shares the scoring class's list instance, so reports and scoring always order modes
    /// identically.
    /// </summary>
    public static readonly IReadOnlyList<SpellingMode> ModeOrder = SpellingSessionScoring.ModeOrder;
}
