/*
 * Turns tone issues into reading mistakes and skips repeats of the same text with the same
 * expected tone. For each issue, the bucket from Decide picks either the two-syllable line or the
 * tone-correction line. Results are yielded lazily, so nothing runs until the caller enumerates
 * them.
 */
using AlmeBex.Core.Games;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Services;

public static partial class ReadingMistakeNarrator
{
    public const int DefaultMaxMistakes = 12;
    private static IEnumerable<ReadingMistake> Compute(
        IReadOnlyList<WordListToneIssue> toneIssues,
        string passage,
        HashSet<string> dictionary,
        bool useOnDevice,
        IPinyinService pinyin)
    {
        // The key is text plus expected tone, so one word with two different expected tones gives
        // two mistakes.
        var seen = new HashSet<(string Text, int Tone)>();
        foreach (var issue in toneIssues)
        {
            if (!seen.Add((issue.Text, issue.ExpectedTone))) continue;
            // The German preference from Decide goes to the tone-correction line and is also
            // stored on the mistake.
            var (bucket, preferGerman) = Decide(issue.Text, passage, dictionary, useOnDevice);
            var line = bucket == MistakeBucket.TwoSyllable
                ? TwoSyllableLine(issue.Text, issue.ExpectedTone, pinyin)
                : ToneCorrectionLine(issue.Text, issue.ExpectedTone, pinyin, preferGerman);
            yield return new ReadingMistake(issue.Text, issue.ExpectedTone, line, bucket, preferGerman);
        }
    }
}
