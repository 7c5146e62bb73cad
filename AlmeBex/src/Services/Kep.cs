using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.Foundation;
using AlmeBex.Core.Documents;
using AlmeBex.Markup;

namespace AlmeBex.Services;

/// <summary>
/// The keep-or-cut answers the band planner asks of a report element, read from the element
/// and the visible text under it. A heading is a text block with an automation heading level
/// or a semibold or heavier weight.
/// </summary>
internal static class Kep
{
    /// <summary>The longest preview, in characters.</summary>
    private const int PreviewLength = 60;

    /// <summary>Marked <c>PdfExport.KeepTogether</c>: the element and all inside it are one unit.</summary>
    public static bool IsWorkPackage(FrameworkElement element) =>
        (bool)element.GetValue(PdfExport.KeepTogetherProperty);

    /// <summary>A row of sentence parts: a horizontal stack of text blocks only.</summary>
    public static bool IsSatzgPanel(FrameworkElement element) =>
        element is StackPanel { Orientation: Orientation.Horizontal, Children.Count: > 0 } panel
        && panel.Children.All(child => child is TextBlock);

    /// <summary>The element's automation name, else its x:Name; null when it has neither.</summary>
    public static string? Label(FrameworkElement element) =>
        AutomationProperties.GetName(element) is { Length: > 0 } name ? name
        : string.IsNullOrEmpty(element.Name) ? null : element.Name;

    /// <summary>The element's first text, cut short.</summary>
    public static string? Preview(FrameworkElement element) =>
        Texts(element).Select(text => Cut(text.Text)).FirstOrDefault();

    /// <summary>The element's last text is a heading, with nothing after it inside the element.</summary>
    public static bool ContainsOrphan(FrameworkElement element) => LastHeading(element) is not null;

    /// <summary>The orphan heading's automation level, or "Bold" for a heading by weight alone.</summary>
    public static string? OrphanRole(FrameworkElement element) =>
        LastHeading(element) is { } heading
            ? AutomationProperties.GetHeadingLevel(heading) is var level && level != AutomationHeadingLevel.None
                ? level.ToString()
                : nameof(FontWeights.Bold)
            : null;

    public static string? OrphanHeading(FrameworkElement element) => LastHeading(element)?.Text;

    /// <summary>The element's first text is a heading: a new topic starts here.</summary>
    public static bool IsTopicBoundary(FrameworkElement element) => FirstHeading(element) is not null;

    public static string? TopicBoundaryLabel(FrameworkElement element) => FirstHeading(element)?.Text;

    /// <summary>The first text after the opening heading, cut short.</summary>
    public static string? TopicBoundaryPreview(FrameworkElement element) =>
        FirstHeading(element) is null ? null : Texts(element).Skip(1).Select(text => Cut(text.Text)).FirstOrDefault();

    /// <summary>Every heading under the element, top-down, placed from the element's top.</summary>
    public static IReadOnlyList<HeadingPlacement> Placements(FrameworkElement element) =>
        Texts(element)
            .Where(text => text.Block is TextBlock block && IsHeading(block))
            .Select(text => new HeadingPlacement(text.Text,
                text.Block.TransformToVisual(element).TransformPoint(new Point(0, 0)).Y, text.Block.ActualHeight))
            .OrderBy(placement => placement.OffsetYUnits)
            .ToList();

    private static TextBlock? FirstHeading(FrameworkElement element) =>
        Texts(element).FirstOrDefault() is { Block: TextBlock first } && IsHeading(first) ? first : null;

    private static TextBlock? LastHeading(FrameworkElement element) =>
        Texts(element).LastOrDefault() is { Block: TextBlock last } && IsHeading(last) ? last : null;

    private static bool IsHeading(TextBlock block) =>
        AutomationProperties.GetHeadingLevel(block) != AutomationHeadingLevel.None
        || block.FontWeight.Weight >= FontWeights.SemiBold.Weight;

    /// <summary>The visible, non-empty text blocks at or under the element, in document order.</summary>
    private static IEnumerable<(FrameworkElement Block, string Text)> Texts(DependencyObject node)
    {
        if (node is UIElement { Visibility: not Visibility.Visible })
            yield break;
        var text = node switch
        {
            TextBlock block => block.Text,
            RichTextBlock rich => string.Concat(rich.Blocks.OfType<Paragraph>()
                .SelectMany(paragraph => paragraph.Inlines).OfType<Run>().Select(run => run.Text)),
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(text))
        {
            yield return ((FrameworkElement)node, text.Trim());
            yield break;
        }
        foreach (var child in node.YieldChildren())
        foreach (var found in Texts(child))
            yield return found;
    }

    private static string Cut(string text) => text.Length <= PreviewLength ? text : text[..PreviewLength];
}
