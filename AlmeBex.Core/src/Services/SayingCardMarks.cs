using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>Keys of a saying score's details.</summary>
public static class SayingScoreKeys
{
    public const string Alignments = "alignments";
    public const string Tone = "tone";
}

/// <summary>The marks on a "say the word" card: how much of the word was heard (<see cref="Classifier"/>)
/// and whether it was said whole, tones included (<see cref="Together"/>).</summary>
public sealed record SayingMarks(string? Classifier, string? Together);

/// <summary>Marks a spoken word from its character alignment.</summary>
public static class SayingCardMarks
{
    /// <summary>
    /// Marks <paramref name="word"/> from the last alignment run in <paramref name="alignments"/> (the run that
    /// starts at reference index 0; runs of earlier words stay before it). Returns the marks and how many of the
    /// word's characters were heard right. No run for the word gives no marks.
    /// </summary>
    public static (SayingMarks Marks, int Matched) Assemble(string word, IReadOnlyList<CharAlignment> alignments, bool throughTones)
    {
        var run = LastRun(alignments);
        var expected = run.Count(a => a.Kind != AlignmentType.Inserted);
        if (expected == 0)
            return (new SayingMarks(null, null), 0);
        var matched = run.Count(a => a.Kind == AlignmentType.Match);
        var classifier = matched == expected ? "correct"
            : matched * 2 >= expected ? "close"
            : matched > 0 ? "partial"
            : "missed";
        var together = matched == expected && throughTones && !run.Any(a => a.Kind == AlignmentType.Inserted)
            ? "together"
            : null;
        return (new SayingMarks(classifier, together), matched);
    }

    /// <summary>The alignment of a word that was not heard at all: every character missed.</summary>
    public static IReadOnlyList<CharAlignment> MissAlignments(string word) =>
        System.Globalization.StringInfo.GetTextElementEnumerator(word) is var e
            ? Enumerate(e).Select((ch, i) => new CharAlignment(AlignmentType.Missed, ch, null, i)).ToList()
            : [];

    private static IEnumerable<string> Enumerate(System.Globalization.TextElementEnumerator e)
    {
        while (e.MoveNext())
            yield return e.GetTextElement();
    }

    private static List<CharAlignment> LastRun(IReadOnlyList<CharAlignment> alignments)
    {
        var start = alignments.Count;
        for (var i = alignments.Count - 1; i >= 0; i--)
        {
            start = i;
            if (alignments[i].ReferenceIndex == 0 && alignments[i].Kind != AlignmentType.Inserted)
                break;
        }
        return alignments.Skip(start).ToList();
    }
}
