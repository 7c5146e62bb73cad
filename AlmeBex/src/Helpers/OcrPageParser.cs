using System.Text.RegularExpressions;

namespace AlmeBex.Helpers;

/// <summary>One page's part of a book's text joined with "[Page N]" markers.</summary>
public readonly record struct OcrPageSegment(int PageNumber, string Text);

/// <summary>Splits text joined with "[Page N]" marker lines back into pages.</summary>
public static partial class OcrPageParser
{
    [GeneratedRegex(@"^\s*\[Page\s+(\d+)\]\s*$", RegexOptions.Multiline)]
    private static partial Regex Marker();

    public static IReadOnlyList<OcrPageSegment> Parse(string text)
    {
        var markers = Marker().Matches(text);
        var segments = new List<OcrPageSegment>(markers.Count);
        for (var i = 0; i < markers.Count; i++)
        {
            var start = markers[i].Index + markers[i].Length;
            var end = i + 1 < markers.Count ? markers[i + 1].Index : text.Length;
            segments.Add(new OcrPageSegment(int.Parse(markers[i].Groups[1].Value), text[start..end].Trim()));
        }
        return segments;
    }
}
