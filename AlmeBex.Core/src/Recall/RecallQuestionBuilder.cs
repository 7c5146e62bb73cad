using AlmeBex.Core.Text;

namespace AlmeBex.Core.Recall;

public static class RecallQuestionBuilder
{
    public const int OptionCount = 4;

    /// <summary>
    /// One question per card that has an English gloss: the word is the prompt, its gloss the
    /// answer, and the glosses of other cards the wrong options.
    /// </summary>
    public static IReadOnlyList<RecallQuestion> Build(IReadOnlyList<ListCard> cards, Random random)
    {
        var glossed = cards.Where(c => !string.IsNullOrWhiteSpace(c.English)).ToList();
        var glosses = glossed.Select(c => c.English!.Trim()).Distinct().ToList();
        var questions = new List<RecallQuestion>();
        foreach (var card in glossed.OrderBy(_ => random.Next()))
        {
            var answer = card.English!.Trim();
            var options = glosses.Where(g => g != answer).OrderBy(_ => random.Next()).Take(OptionCount - 1)
                .Select(g => new RecallOption(g, false)).Append(new RecallOption(answer, true))
                .OrderBy(_ => random.Next()).ToList();
            if (options.Count > 1)
                questions.Add(new RecallQuestion(card.Text, card.Pinyin ?? "", RecallDirection.Forward, options));
        }
        return questions;
    }
}
