using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace AlmeBex.Markup;

/// <summary>
/// Attached property that renders a markdown string into a TextBlock via native Inlines
/// (Run / Bold / Italic + LineBreak).
/// Use on TextBlocks whose Text is plain user content that may contain inline markdown
/// (AI summaries, paraphrases, flashcard answers). Do NOT use on system titles, labels,
/// button text, or anywhere we need a literal string.
/// </summary>
public static partial class MarkdownText
{
    /// <summary>
    /// The default is null, so the change callback runs only when a value is assigned. Assigning
    /// null back also raises the callback.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.RegisterAttached(
            "Markdown",
            typeof(string),
            typeof(MarkdownText),
            new PropertyMetadata(null, OnMarkdownChanged));

    public static void SetMarkdown(DependencyObject obj, string value) => obj.SetValue(MarkdownProperty, value);

    // **bold** / __bold__ before *italic* / _italic_, so a double marker is never read as two single ones.
    private static readonly Regex Emphasis = new(@"\*\*(.+?)\*\*|__(.+?)__|\*(.+?)\*|_(.+?)_", RegexOptions.Compiled);

    private static void OnMarkdownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock block)
            return;

        block.Inlines.Clear();
        var lines = (e.NewValue as string ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
                block.Inlines.Add(new LineBreak());

            var line = lines[i];
            int at = 0;
            foreach (Match m in Emphasis.Matches(line))
            {
                if (m.Index > at)
                    block.Inlines.Add(new Run { Text = line[at..m.Index] });

                var bold = m.Groups[1].Success || m.Groups[2].Success;
                var text = bold ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                    : (m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
                Span span = bold ? new Bold() : new Italic();
                span.Inlines.Add(new Run { Text = text });
                block.Inlines.Add(span);
                at = m.Index + m.Length;
            }

            if (at < line.Length)
                block.Inlines.Add(new Run { Text = line[at..] });
        }
    }
}
