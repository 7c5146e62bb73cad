namespace AlmeBex.Core.Text;

/// <summary>Pure Mandarin tone sandhi: the caller supplies a character's previous/next tones and receives an
/// optional context spelling. 一 and 不 have their own sandhi rules.</summary>
public static class MandarinToneRules
{
    /// <summary>
    /// Ordinal comparison, so a stem matches only its exact character sequence.
    /// </summary>
    private static readonly HashSet<string> CloseStems = new(StringComparer.Ordinal) { "不可以", "讲真的", "相信", "真的" };
    private const string Yi = "一";
    private const string Bu = "不";
}
