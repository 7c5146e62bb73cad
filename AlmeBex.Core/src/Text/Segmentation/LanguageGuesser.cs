namespace AlmeBex.Core.Text.Segmentation;

/// <summary>A guessed language: a BCP 47 tag, or null when the text doesn't tell.</summary>
public sealed record LanguageGuess(string? Tag)
{
    public static LanguageGuess Unknown { get; } = new((string?)null);
}

/// <summary>
/// Guesses a text's language from the script most of its letters are in. Latin text is taken as
/// English only when English function words are common in it; other Latin-script text stays unknown.
/// </summary>
public static class LanguageGuesser
{
    private static readonly HashSet<string> EnglishFunctionWords = new(StringComparer.Ordinal)
    {
        "the", "and", "of", "to", "a", "in", "is", "it", "you", "that", "he", "she", "was", "for", "on", "are",
        "with", "they", "i", "at", "be", "this", "have", "from", "or", "my", "we", "his", "her", "not",
    };

    public static LanguageGuess Guess(string text)
    {
        var counts = Scripts.LetterCounts(text);
        if (counts.Count == 0) return LanguageGuess.Unknown;
        // Kana next to Han is Japanese; Han alone is Chinese.
        if (counts.GetValueOrDefault("kana") > 0 && counts.GetValueOrDefault("kana") * 10 >= counts.GetValueOrDefault("han"))
            return new LanguageGuess("ja");
        var top = counts.MaxBy(c => c.Value).Key;
        return top switch
        {
            "han" => new LanguageGuess("zh"),
            "kana" => new LanguageGuess("ja"),
            "hangul" => new LanguageGuess("ko"),
            "cyrillic" => new LanguageGuess("ru"),
            "greek" => new LanguageGuess("el"),
            "arabic" => new LanguageGuess("ar"),
            "hebrew" => new LanguageGuess("he"),
            "thai" => new LanguageGuess("th"),
            "latin" => LooksEnglish(text) ? new LanguageGuess("en") : LanguageGuess.Unknown,
            _ => LanguageGuess.Unknown,
        };
    }

    /// <summary>At least one word in eight is an English function word.</summary>
    private static bool LooksEnglish(string text)
    {
        var words = Scripts.LatinWords(text).Select(Scripts.Lower).ToList();
        // Single letters ("a", "I") are not words for LatinWords, so they are counted here apart.
        var function = words.Count(EnglishFunctionWords.Contains)
            + text.Split(' ', '\n', '\t').Count(w => w is "a" or "A" or "I");
        return words.Count > 0 && function * 8 >= words.Count;
    }
}
