namespace AlmeBex.Core.Text;

public static class HanHomophones
{
    /// <summary>
    /// Keyed by a single UTF-16 char, so supplementary-plane characters cannot be keys.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<char, string[]> ending = new();

    /// <summary>
    /// True when the text's reading needs no context: it is one character with no recorded
    /// context-dependent endings.
    /// </summary>
    public static bool IsContextFree(string text) =>
        text.Length == 1 && !ending.ContainsKey(text[0]);
}
