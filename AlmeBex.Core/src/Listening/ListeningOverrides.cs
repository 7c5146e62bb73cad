using AlmeBex.Core.Comprehension;

namespace AlmeBex.Core.Listening;

/// <summary>Applies a teacher's answer overrides to a listening session's score.</summary>
public static class ListeningOverrides
{
    /// <summary>Question index → forced result; the latest mark on a question wins.</summary>
    public static IReadOnlyDictionary<int, bool> ByQuestionIndex(IReadOnlyList<ListeningAnswerOverride> overrides)
    {
        var map = new Dictionary<int, bool>();
        foreach (var o in overrides.OrderBy(o => o.CreatedAt)) map[o.ItemOrdinal] = o.MarkedCorrect;
        return map;
    }

    /// <summary>An overridden question counts as answered, with the forced result.</summary>
    public static ComprehensionScore CorrectedScore(IReadOnlyList<ComprehensionItem> items, IReadOnlyDictionary<int, bool> overrides) => new()
    {
        Total = items.Count,
        Answered = items.Count(i => i.IsAnswered || overrides.ContainsKey(i.QuestionIndex)),
        Correct = items.Count(i => overrides.TryGetValue(i.QuestionIndex, out var forced) ? forced : i.IsCorrect),
    };
}
