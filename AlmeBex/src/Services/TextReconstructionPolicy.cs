using AlmeBex.Core.Text.Segmentation;

namespace AlmeBex.Services;

/// <summary>
/// The rules of AI page cleaning at import: which pages may skip it, which language a cleaned page
/// keeps, and when a cleaned text is refused and the page keeps its own.
/// </summary>
public sealed partial record TextReconstructionPolicy(string? Provider, bool RequirePinyinIndexForFastTier)
{
    /// <summary>
    /// With a provider chosen, a page stays off the AI path only when the pinyin index reads all of it;
    /// with the default, a clean text layer is enough.
    /// </summary>
    public static TextReconstructionPolicy FromSettings(string? provider) =>
        new(provider, RequirePinyinIndexForFastTier: !string.IsNullOrWhiteSpace(provider));

    /// <summary>The cleaned page's language when it names one, else the page's own.</summary>
    public string? AcceptPageLanguage(string? candidateLanguage, string? pageLanguage) =>
        string.IsNullOrWhiteSpace(candidateLanguage) || candidateLanguage == "und" ? pageLanguage : candidateLanguage;

    /// <summary>
    /// Refuses a cleaned text that is empty, less than half or more than twice the source's letters,
    /// moved between Chinese and another language, or lost a word the built-in glosser reads in the source.
    /// </summary>
    public bool RejectCandidate(string? extracted, string? candidate, string? pageLanguage, string? acceptedLanguage,
        IReadOnlySet<string>? builtInWords)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return true;
        var source = Letters(extracted);
        var cleaned = Letters(candidate);
        if (cleaned * 2 < source || cleaned > source * 2 + 10) return true;
        if (PhoneticGlosser.IsChinese(pageLanguage) != PhoneticGlosser.IsChinese(acceptedLanguage)) return true;
        if (PhoneticGlosser.IsChinese(pageLanguage) && Scripts.HasHan(extracted) && !Scripts.HasHan(candidate)) return true;
        return builtInWords is not null && extracted is not null
            && builtInWords.Any(w => extracted.Contains(w, StringComparison.Ordinal) && !candidate.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when some line of the source starts with a fill-in blank, e.g. "（  ）" or "____", and the
    /// page prints no phonetic aid (whose brackets would be read as blanks).
    /// </summary>
    public static bool ShouldPreserveExactLeadingBlankDelimiters(string? extracted, bool phoneticAidPage) =>
        !phoneticAidPage && Lines(extracted).Any(line => LeadingBlank().IsMatch(line));

    /// <summary>
    /// Puts the source's leading blanks back, exactly as printed, on the cleaned lines that start with a
    /// blank, in order.
    /// </summary>
    public static string? ReconcileLeadingBlankBrackets(string? extracted, string? candidate)
    {
        if (candidate is null) return null;
        var blanks = new Queue<string>(Lines(extracted)
            .Select(line => LeadingBlank().Match(line))
            .Where(m => m.Success)
            .Select(m => m.Value));
        var lines = candidate.Split('\n');
        for (var i = 0; i < lines.Length && blanks.Count > 0; i++)
        {
            var match = LeadingBlank().Match(lines[i]);
            if (match.Success) lines[i] = blanks.Dequeue() + lines[i][match.Length..];
        }
        return string.Join('\n', lines);
    }

    private static IEnumerable<string> Lines(string? text) => (text ?? "").Replace("\r\n", "\n").Split('\n');

    private static int Letters(string? text) => (text ?? "").EnumerateRunes().Count(System.Text.Rune.IsLetter);

    /// <summary>A blank at a line's start: brackets holding only spaces, or a run of underscores.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(?:[(（\[【]\s*[)）\]】]|_{2,})")]
    private static partial System.Text.RegularExpressions.Regex LeadingBlank();
}
