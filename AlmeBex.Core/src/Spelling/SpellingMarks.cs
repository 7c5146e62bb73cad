namespace AlmeBex.Core.Spelling;

/// <summary>
/// The mark rules that pie and word-report rendering are functions of.
/// </summary>
public static class SpellingMarks
{
    public const double StarThreshold = 90d;

    public const double SmileThreshold = 70d;

    /// <summary>
    /// The outcome of one word.
    /// </summary>
    /// <param name="IsCorrect">The latest attempt's correctness, or null
    /// when there is none.</param>
    /// <param name="CorrectnessMark">The latest attempt's own automatic
    /// mark, or null.</param>
    /// <param name="ParentOverrideMark">The parent-approved override
    /// recorded against that attempt, or null.</param>
    public readonly record struct SpellingWordOutcome(
        bool? IsCorrect,
        double? CorrectnessMark,
        double? ParentOverrideMark);

    /// <summary>
    /// A session's running totals.
    /// </summary>
    public readonly record struct SpellingSessionTotals(int WordsCorrect, double? Mark);
}
