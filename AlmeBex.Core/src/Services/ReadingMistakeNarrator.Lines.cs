using System.Text;
using AlmeBex.Core.Text;
using AlmeBex.Core.Text.Lexicon;

namespace AlmeBex.Core.Services;

public static partial class ReadingMistakeNarrator
{
    private const string GermanLetters = "äöüßÄÖÜ";

    /// <summary>
    /// A two-character text the dictionary holds as a word goes to the two-syllable bucket; any other
    /// text gets a tone correction. German lines are preferred when the passage itself carries German
    /// letters.
    /// </summary>
    private static (MistakeBucket Bucket, bool PreferGerman) Decide(
        string text, string passage, HashSet<string> dictionary, bool useOnDevice)
    {
        var bucket = text.EnumerateRunes().Count() == 2 && dictionary.Contains(text)
            ? MistakeBucket.TwoSyllable
            : MistakeBucket.ToneCorrection;
        var preferGerman = passage.AsSpan().IndexOfAny(GermanLetters) >= 0;
        return (bucket, preferGerman);
    }

    private static string TwoSyllableLine(string text, int expectedTone, IPinyinService pinyin) =>
        Reading(text, pinyin) is { } reading
            ? $"{text} ({reading}): listen for tone {expectedTone} in the word."
            : $"{text}: listen for tone {expectedTone} in the word.";

    private static string ToneCorrectionLine(string text, int expectedTone, IPinyinService pinyin, bool preferGerman)
    {
        var reading = Reading(text, pinyin);
        if (preferGerman)
            return reading is null
                ? $"{text} hat den {expectedTone}. Ton."
                : $"{text} wird {reading} gelesen, im {expectedTone}. Ton.";
        return reading is null
            ? $"{text} takes tone {expectedTone}."
            : $"{text} is read {reading}, tone {expectedTone}.";
    }

    /// <summary>The tone-marked pinyin of the text, or null when the index doesn't know it.</summary>
    private static string? Reading(string text, IPinyinService pinyin) =>
        PinyinIndex.FromService(pinyin).TryGetReading(text, out var reading) ? reading : null;
}
