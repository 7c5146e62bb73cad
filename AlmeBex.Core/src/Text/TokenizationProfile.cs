namespace AlmeBex.Core.Text;

/// <summary>
/// How a reader's practised text splits into tokens: the character ranges whose graphemes count as tokens.
/// The id is stamped on the game rounds recorded under the profile.
/// </summary>
public sealed record TokenizationProfile(string Id, IReadOnlyList<(char First, char Last)> Ranges)
{
    /// <summary>Han characters (CJK unified ideographs, extension A and the compatibility block), read with pinyin.</summary>
    public static TokenizationProfile Hanzi { get; } = new("hanzi",
        [('\u3400', '\u4DBF'), ('\u4E00', '\u9FFF'), ('\uF900', '\uFAFF')]);

    /// <summary>True when <paramref name="c"/> falls in one of the profile's ranges.</summary>
    public bool IsToken(char c) => Ranges.Any(r => c >= r.First && c <= r.Last);
}
