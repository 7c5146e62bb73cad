/*
 * Splits the reference and the transcript into the same kind of unit, aligns the two lists with
 * TextAligner, and passes the alignment to a new ReadingScorer for the summary; the alignment is
 * returned too, for per-unit display.
 */
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.Reading;

/// <summary>
/// Scores one read-aloud of a short passage: characters for Chinese, Japanese and Korean, words
/// otherwise, compared without case and punctuation.
/// </summary>
public static class ReadingScoreCalculator
{
    public static (ReadingScoreSummary Score, IReadOnlyList<CharAlignment> Alignment) CalculateAnalyzed(
        string reference, string transcript, string language)
    {
        var alignment = TextAligner.Align(Units(reference, language), Units(transcript, language));
        return (new ReadingScorer().Summarize(alignment), alignment);
    }

    private static List<string> Units(string text, string language)
    {
        // This is a prefix test, so "zh-CN", "ja" and "ko-KR" all take the per-character path.
        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
            return text.Where(char.IsLetterOrDigit).Select(c => c.ToString()).ToList();

        // Null separators split on any whitespace, so "Hello, World!" gives "hello" and "world",
        // and a lone "—" is dropped.
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant())
            .Where(w => w.Length > 0)
            .ToList();
    }
}
