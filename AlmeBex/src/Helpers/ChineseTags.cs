namespace AlmeBex.Helpers;

/// <summary>
/// Textbook page tags: a spelling page ("生字", "写字") lists characters to write, a recognition page
/// ("识字") characters to read.
/// </summary>
public static class ChineseTags
{
    private static readonly string[] SpellingTags = ["生字", "写字", "听写"];
    private static readonly string[] RecognitionTags = ["识字", "认字"];

    /// <summary>The tag a page's own heading names, else the book's category (null when that is blank).</summary>
    public static string? Classify(string category, string? text)
    {
        var heading = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        if (SpellingTags.FirstOrDefault(heading.Contains) is { } spelling) return spelling;
        if (RecognitionTags.FirstOrDefault(heading.Contains) is { } recognition) return recognition;
        return string.IsNullOrWhiteSpace(category) ? null : category;
    }

    public static bool IsSpellingPage(string? category) =>
        category is not null && SpellingTags.Any(category.Contains);
}
