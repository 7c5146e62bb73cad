namespace AlmeBex.Core.Text;

/// <summary>Pure text → <see cref="ListSection"/>s parsing for AlmeBex's own list notation.</summary>
public static class ListItemParser
{
    /// <summary>
    /// Single full-width CJK characters, plus the possessive 的, held as chars.
    /// </summary>
    private static readonly char[] Connectors = ['的', '「', '』', '】', '〉', '】', '｜'];
}
