namespace AlmeBex.Core.Text;

/// <summary>One platform OCR text line and its bounds in the image being read.</summary>
public readonly record struct OcrTextLine(string Text, double Left, double Top, double Height);

/// <summary>Cleans platform-recognised Chinese glyph runs for karaoke timing: non-Chinese header material
/// is removed, while CJK punctuation and verse text are preserved in their original order.</summary>
public static class OcrTextCleaner
{
    /// <summary>
    /// Whole line of ASCII letters and | only, e.g. "ABC|DEF". Any digit, space or CJK character
    /// fails the match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LatinDivider = new(@"^[a-zA-Z|]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Section labels such as 第二段 or B部分, optionally followed by a colon and more text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RefrainCheckpointLabel = new(@"^(?:第?[一二三四五六七八九十百0-9]+|[a-zA-Z])(?:段|章|部分|部份|段落)(?:[:：].*)?$");
}
