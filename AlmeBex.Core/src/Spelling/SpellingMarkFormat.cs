using static AlmeBex.Core.Spelling.SpellingMarks;

namespace AlmeBex.Core.Spelling;

/// <summary>How a spelling session's marks read on its report.</summary>
public static class SpellingMarkFormat
{
    /// <summary>A word's mark (0–100): the parent's override, else the automatic mark, else 100 or 0 by
    /// correctness; null when the word has no attempt.</summary>
    public static double? WordMark(SpellingWordOutcome word) =>
        word.ParentOverrideMark ?? word.CorrectnessMark ?? (word.IsCorrect is { } correct ? (correct ? 100d : 0d) : null);

    /// <summary>The mean mark over the words that have one; null when none has.</summary>
    public static double? OverallMark(IEnumerable<SpellingWordOutcome> words)
    {
        var marks = words.Select(WordMark).OfType<double>().ToList();
        return marks.Count == 0 ? null : marks.Average();
    }

    /// <summary>87.5 → "88%".</summary>
    public static string MarkAsPercent(double mark) =>
        $"{Math.Round(Math.Clamp(mark, 0, 100), MidpointRounding.AwayFromZero):0}%";

    /// <summary>The comment over a session's report, by its overall mark; null when nothing was marked.</summary>
    public static string? HeadlineComment(IEnumerable<SpellingWordOutcome> words) => OverallMark(words) switch
    {
        null => null,
        >= StarThreshold => "Excellent spelling — nearly every word right!",
        >= SmileThreshold => "Good work — most words are right.",
        _ => "Keep practising — these words need another go.",
    };

    /// <summary>The question before deleting a report that <paramref name="otherReaders"/> other readers share.</summary>
    public static string DeleteScopeQuestion(int otherReaders) => otherReaders <= 0
        ? "Delete this report?"
        : $"Delete this report and the reports of the {otherReaders} other reader{(otherReaders == 1 ? "" : "s")} in this session?";
}
