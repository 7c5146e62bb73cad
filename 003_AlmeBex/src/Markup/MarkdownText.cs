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
}
