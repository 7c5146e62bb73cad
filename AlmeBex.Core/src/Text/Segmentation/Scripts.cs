/*
 * Classifies runes by Unicode code-point ranges and splits text into the maximal runs of one
 * class. HanRuns and LatinWords both go through Runs, and every public method reads null text as
 * empty. LetterCounts tallies letters per script family.
 */
using System.Globalization;
using System.Text;

namespace AlmeBex.Core.Text.Segmentation;

/// <summary>Splits text by writing system: Han runs, Latin words, emoji.</summary>
public static class Scripts
{
    /// <summary>
    /// This tests whole code points, not chars, so a surrogate pair above 0xFFFF counts as one Han
    /// character.
    /// </summary>
    public static bool IsHan(Rune r) =>
        r.Value is >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x3FFFF;

    /// <summary>
    /// The 0x024F cap keeps accented Latin letters such as "é" (0xE9) and drops letters of other
    /// scripts.
    /// </summary>
    public static bool IsLatinLetter(Rune r) =>
        Rune.IsLetter(r) && r.Value <= 0x024F;

    /// <summary>Pictographs and symbols of the emoji blocks.</summary>
    public static bool IsEmoji(Rune r) =>
        r.Value is >= 0x1F300 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF or >= 0x1F000 and <= 0x1F2FF;

    /// <summary>The maximal runs of Han characters in the text, in order.</summary>
    public static IEnumerable<string> HanRuns(string? text) => Runs(text, IsHan);

    /// <summary>The words of two or more Latin letters in the text, in order.</summary>
    public static IEnumerable<string> LatinWords(string? text) => Runs(text, IsLatinLetter).Where(w => w.Length >= 2);

    public static bool HasEmoji(string? text) => (text ?? "").EnumerateRunes().Any(IsEmoji);

    public static bool HasHan(string? text) => (text ?? "").EnumerateRunes().Any(IsHan);

    /// <summary>
    /// Runs are yielded lazily. For "ab1cd" with IsLatinLetter, "1" closes "ab", and the end of the
    /// text closes "cd".
    /// </summary>
    private static IEnumerable<string> Runs(string? text, Func<Rune, bool> inRun)
    {
        var run = new StringBuilder();
        foreach (var r in (text ?? "").EnumerateRunes())
        {
            if (inRun(r))
            {
                // Appending the rune's string adds both halves of a surrogate pair.
                run.Append(r.ToString());
                continue;
            }
            if (run.Length > 0)
            {
                yield return run.ToString();
                run.Clear();
            }
        }
        // The loop only flushes a run when a non-matching rune follows it, so a run at the end of
        // the text is yielded here.
        if (run.Length > 0) yield return run.ToString();
    }

    /// <summary>Counts letters of each script family, keyed by a short name.</summary>
    internal static Dictionary<string, int> LetterCounts(string text)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in text.EnumerateRunes())
        {
            // Kana and Hangul are checked before the letter test, so non-letter code points in
            // those ranges are still counted.
            var key = IsHan(r) ? "han"
                : r.Value is >= 0x3040 and <= 0x30FF ? "kana"
                : r.Value is >= 0xAC00 and <= 0xD7AF or >= 0x1100 and <= 0x11FF ? "hangul"
                : !Rune.IsLetter(r) ? null
                : r.Value <= 0x024F ? "latin"
                : r.Value is >= 0x0400 and <= 0x04FF ? "cyrillic"
                : r.Value is >= 0x0370 and <= 0x03FF ? "greek"
                : r.Value is >= 0x0600 and <= 0x06FF ? "arabic"
                : r.Value is >= 0x0590 and <= 0x05FF ? "hebrew"
                : r.Value is >= 0x0E00 and <= 0x0E7F ? "thai"
                : null;
            if (key is null) continue;
            // A new key reads as 0, so its first count is 1.
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }
        return counts;
    }

    /// <summary>
    /// The invariant culture keeps the result the same whatever the user's culture is.
    /// </summary>
    internal static string Lower(string word) => word.ToLower(CultureInfo.InvariantCulture);
}
