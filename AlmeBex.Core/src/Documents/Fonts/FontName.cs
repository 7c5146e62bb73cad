namespace AlmeBex.Core.Documents.Fonts;

/// <summary>PostScript font names.</summary>
public static class FontName
{
    /// <summary>
    /// A usable PostScript name from any id: printable ASCII without spaces or the characters
    /// PDF names reserve, at most 63 characters.
    /// </summary>
    public static string Normalize(string id)
    {
        var kept = id.Where(static c => c is > ' ' and < '\u007f' && "[](){}<>/%".IndexOf(c) < 0).Take(63).ToArray();
        return kept.Length == 0 ? "Font" : new string(kept);
    }
}
