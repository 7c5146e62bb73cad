namespace AlmeBex.Core.Text;

/// <summary>Glyph order for Chinese keys: by code point, the same in every culture.</summary>
internal static class ChineseComparer
{
    public static readonly StringComparer Shared = StringComparer.Ordinal;
}
