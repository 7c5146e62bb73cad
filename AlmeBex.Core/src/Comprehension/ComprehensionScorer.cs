/*
 * Counts items, answered items and correct items separately; an empty list scores all zeros.
 */
namespace AlmeBex.Core.Comprehension;

/// <summary>Scores a set of comprehension items.</summary>
public static class ComprehensionScorer
{
    public static ComprehensionScore Score(IReadOnlyList<ComprehensionItem> items) => new()
    {
        Total = items.Count,
        Answered = items.Count(i => i.IsAnswered),
        Correct = items.Count(i => i.IsCorrect),
    };
}
