namespace AlmeBex.Helpers;

/// <summary>Picks the rows of a scanned spelling list that belong to a page.</summary>
public static class SpellingRowMatcher
{
    /// <summary>The rows sharing a Chinese character with the page's text, one a line ("" for a page with no text).</summary>
    public static string MatchRowToPage(IReadOnlyList<string> rows, string? pageText)
    {
        var pageChars = (pageText ?? "").Where(IsHan).ToHashSet();
        return string.Join("\n", rows.Where(row => row.Any(c => IsHan(c) && pageChars.Contains(c))));
    }

    internal static bool IsHan(char c) => c is >= '\u3400' and <= '\u9fff';
}
