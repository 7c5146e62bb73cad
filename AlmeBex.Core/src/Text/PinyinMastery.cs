namespace AlmeBex.Core.Text;

/// <summary>
/// The pinyin mastery model: which written words a reader knows well enough for their pinyin to fade,
/// judged over the last few attempts at each word (<see cref="PinyinFadePolicy"/>).
/// </summary>
public static class PinyinMastery
{
    /// <summary>A slow answer in a word-list test counts with its partial score rather than as a plain right or wrong.</summary>
    public const bool SlowMeansPartial = true;

    /// <summary>The token groups of <paramref name="profile"/>: one group per character range it tokenizes.</summary>
    public static PinyinTokenGroups TokenGroups(TokenizationProfile profile) => new(profile);

    /// <summary>
    /// The id a written answer counts under: the trimmed word itself when the profile tokenizes it, else null.
    /// One id stands for every reading of a word, so <paramref name="reading"/> does not split it.
    /// </summary>
    public static string? IdForCharacter(PinyinTokenGroups groups, string? word, string? reading)
    {
        var id = word?.Trim();
        return id is { Length: > 0 } && groups.ContainsKey(id) ? id : null;
    }

    /// <summary>The first reading of an item's pinyin ("hǎo / hào" gives "hǎo"); null when it has none.</summary>
    public static string? PrimaryReadingOf(string? itemPinyin) =>
        itemPinyin?.Split(['/', ',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

    /// <summary>
    /// The ids whose latest <see cref="PinyinFadePolicy.WindowSize"/> attempts hold at least
    /// <see cref="PinyinFadePolicy.MinAttempts"/> attempts and <see cref="PinyinFadePolicy.RequiredGood"/> good ones.
    /// </summary>
    public static IReadOnlySet<string> SurvivingAttempts(IEnumerable<PinyinAttempt> attempts)
    {
        var mastered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in attempts.GroupBy(a => a.ItemText, StringComparer.Ordinal))
        {
            var window = item.OrderByDescending(a => a.AttemptedAt).Take(PinyinFadePolicy.WindowSize).ToList();
            if (window.Count >= PinyinFadePolicy.MinAttempts && window.Count(a => a.Good) >= PinyinFadePolicy.RequiredGood)
                mastered.Add(item.Key);
        }
        return mastered;
    }
}

/// <summary>The token groups of a <see cref="TokenizationProfile"/>: which ids it can count attempts under.</summary>
public sealed class PinyinTokenGroups(TokenizationProfile profile)
{
    /// <summary>How many character ranges the profile tokenizes.</summary>
    public int Count => profile.Ranges.Count;

    /// <summary>True when every character of <paramref name="id"/> is a token of the profile.</summary>
    public bool ContainsKey(string id) => id.Length > 0 && id.All(profile.IsToken);
}
