namespace AlmeBex.Core.Analytics;

/// <summary>A user-facing reward badge: its stored type key, the catalog keys its visible copy resolves to, and what it denotes (design.md §3.8.6).</summary>
/// <param name="Type">The profile-DB type key — never itself shown to the reader.</param>
/// <param name="TitleKey">Catalog key for the badge's short title — the only wording a sticker shows.</param>
/// <param name="DescriptionKey">Catalog key for the long description behind the badge's detail action.</param>
/// <param name="Glyph">The vendored private-use glyph the badge's disc draws (design.md §3.7.9).</param>
/// <param name="DescriptionArgs">Parameter values, in catalog placeholder order, for the description's parameterized plurals.</param>
public sealed record BadgeDefinition(
    string Type,
    string TitleKey,
    string DescriptionKey,
    string Glyph,
    IReadOnlyList<object> DescriptionArgs);

/// <summary>The fixed, ever-open reward-badge set (design.md §3.5.12 — never toxic, no lose side): stored type keys plus the catalog keys their wording resolves to.</summary>
public static class BadgeCatalog
{
    /// <summary>Awarded on first completing a book — see <see cref="PerfectScore"/> for the same-moment perfect-score upgrade; wording badge.firstBook.title / badge.firstBook.description.</summary>
    public const string FirstBook = "FirstBook";

    /// <summary>A per-book high score awarded in the same grant batch as <see cref="FirstBook"/> when the completing attempt was a perfect score (design.md §3.8.6) — wording badge.perfect100.title / badge.perfect100.description.</summary>
    public const string PerfectScore = "Perfect100";

    /// <summary>Awarded when the best weekly reading streak first reaches its threshold — wording badge.weeklyStreak.title / badge.weeklyStreak.description.</summary>
    public const string WeeklyStreak = "WeeklyStreak";

    /// <summary>Awarded when the distinct-completed-book count first reaches five — wording badge.fiveBooks.title / badge.fiveBooks.description.</summary>
    public const string FiveBooks = "FiveBooks";

    /// <summary>A per-attempt sticker, granted in the same batch as whichever first-crossing badge the same attempt earns (design.md §3.8.6) — wording badge.highFlyer.title / badge.highFlyer.description.</summary>
    public const string HighFlyer = "HighFlyer";

    /// <summary>Every badge — the five stored keys above, in the order badges are granted within a batch.</summary>
    public static readonly IReadOnlyList<BadgeDefinition> All =
    [
        new(FirstBook, "badge.firstBook.title", "badge.firstBook.description", "\uE004", []),
        new(PerfectScore, "badge.perfect100.title", "badge.perfect100.description", "\uE005", []),
        new(WeeklyStreak, "badge.weeklyStreak.title", "badge.weeklyStreak.description", "\uE003", [StreakService.WeeklyThreshold]),
        new(FiveBooks, "badge.fiveBooks.title", "badge.fiveBooks.description", "\uE001", []),
        new(HighFlyer, "badge.highFlyer.title", "badge.highFlyer.description", "\uE002", []),
    ];
}
