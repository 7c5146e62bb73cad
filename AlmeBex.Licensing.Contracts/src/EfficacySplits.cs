/*
 * Defines the features that split behaviour rows: a Feature pairs a label with a selector turning
 * an EfficacyBehaviourRow into a decimal, and a Split holds one feature's median, high and low
 * group counts and averages, and their difference.
 */
namespace AlmeBex.Licensing.Contracts;

public static class EfficacySplits
{
    public sealed record Feature(string Name, Func<EfficacyBehaviourRow, decimal> Value);

    public sealed record Split(
        string Feature,
        decimal Median,
        int HighCount,
        decimal? HighAvg,
        int LowCount,
        decimal? LowAvg,
        decimal? Diff);

    /// <summary>
    /// Long counts widen implicitly to decimal, and a null exposure index reads as 0, so every row
    /// yields a value for each feature.
    /// </summary>
    public static readonly IReadOnlyList<Feature> DefaultFeatures =
    [
        new("Books completed", row => row.BooksCompleted),
        new("Practice sessions", row => row.Sessions),
        new("Read days", row => row.ReadDays),
        new("Practice days", row => row.PracticeDays),
        new("Test minutes", row => row.TestMinutes),
        new("Cadence / week", row => row.Cadence),
        new("Worksheets", row => row.WorksheetSessions),
        new("Game plays", row => row.GamePlays),
        new("Game minutes", row => row.GameMinutes),
        new("Flashcard sessions", row => row.FlashcardSessionsCompleted),
        new("Exposure index", row => row.ExposureIndex ?? 0m),
    ];
}
