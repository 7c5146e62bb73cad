namespace AlmeBex.Core.Text;

public static class HanHomophones
{
    /// <summary>
    /// Keyed by a single UTF-16 char, so supplementary-plane characters cannot be keys.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<char, string[]> ending = new();
}
