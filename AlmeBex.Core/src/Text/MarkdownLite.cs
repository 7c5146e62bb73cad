namespace AlmeBex.Core.Text;

/// <summary>One styled run within a document line.</summary>
public sealed record MarkdownRun(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Url = null);

/// <summary>One visual line of a document: its runs, an optional prefix (bullet "•" or ordinal "1."),
/// and whether it's a heading line.</summary>
public sealed record MarkdownLine(
    IReadOnlyList<MarkdownRun> Runs,
    string? Prefix = null,
    bool IsHeading = false)
{
    /// <summary>
    /// Blank means no runs at all. Flush never adds empty text, so a line with only empty text
    /// stays blank.
    /// </summary>
    public bool IsBlank => Runs.Count == 0;
}

/// <summary>The Markdown subset the bundled documents use, turned into styled <see cref="MarkdownLine"/>s
/// a platform renders.</summary>
public static class MarkdownLite
{
    /// <summary>
    /// Emits pending text as one run with the current bold/italic state. Empty text adds nothing.
    /// Code and Url stay at their defaults.
    /// </summary>
    private static void Flush(List<MarkdownRun> runs, string text, bool bold, bool italic)
    {
        if (text.Length > 0)
        {
            runs.Add(new MarkdownRun(text, bold, italic));
        }
    }
}
