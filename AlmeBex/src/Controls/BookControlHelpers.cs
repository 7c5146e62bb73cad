using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace AlmeBex.Controls;

/// <summary>Shared sizes of the book editor's text boxes and their line-number gutters.</summary>
public static class BookControlHelpers
{
    public const double PageSectionGapPx = 12;
    public const double PageLineExtraLineSpacingPx = 0;

    /// <summary>Gives a page text box or its gutter the editor's font size and the padding they all share, so their lines match.</summary>
    public static void ApplyUniformBookTextSetting(TextBox box, double fontSize)
    {
        box.FontSize = fontSize;
        box.Padding = new Thickness(8, 6, 8, 6);
    }

    /// <summary>Numbers the gutter's lines 1..<paramref name="lineCount"/>, each line as tall as the text's.</summary>
    public static void UpdateTextGutter(TextBox gutter, int lineCount, double lineHeight, double extraSpacing)
    {
        var numbers = string.Join("\n", Enumerable.Range(1, Math.Max(1, lineCount)));
        if (gutter.Text != numbers) gutter.Text = numbers;
        // A text box has no line height of its own, so the text block that draws its numbers takes the measured one:
        // the digits' own line pitch is shorter than a line of Chinese characters.
        if (ShellVisuals.FindDescendant<ScrollViewer>(gutter, "ContentElement") is { } content
            && ShellVisuals.FindDescendant<TextBlock>(content) is { } lines)
        {
            lines.LineHeight = lineHeight + extraSpacing;
            lines.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }
        gutter.MinHeight = Math.Max(1, lineCount) * (lineHeight + extraSpacing) + gutter.Padding.Top + gutter.Padding.Bottom;
    }
}

/// <summary>Line counts and line heights of plain text.</summary>
public static class TextLineMetrics
{
    public static int LineCount(string text) => text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None).Length;

    /// <summary>The height of one line of text in the given font, measured with <paramref name="measurer"/>.</summary>
    public static double MeasureAbsoluteLineHeight(TextBlock measurer, string text, FontFamily family, FontWeight weight,
        FontStyle style, double fontSize)
    {
        measurer.FontFamily = family;
        measurer.FontWeight = weight;
        measurer.FontStyle = style;
        measurer.FontSize = fontSize;
        measurer.Text = text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None)[0] is { Length: > 0 } first ? first : "X";
        measurer.Width = double.NaN;
        measurer.Height = double.NaN;
        measurer.UseLayoutRounding = false;
        measurer.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return measurer.DesiredSize.Height;
    }
}
