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

    /// <summary>
    /// The badges the saved readings earn, in grant order, by the rules above. A book is completed by a whole-book
    /// reading of it (capture kind "whole-book"). <see cref="PerfectScore"/> and <see cref="HighFlyer"/> belong to
    /// the reading <paramref name="attemptId"/>: the first when it completes a book with a perfect score, the second
    /// when it is the reading that first crosses a threshold.
    /// </summary>
    public static IReadOnlyList<string> EarnedBy(IReadOnlyList<SessionScore> readings, Guid attemptId)
    {
        var crossed = Crossed(readings);
        var attempt = readings.FirstOrDefault(r => r.SessionId == attemptId);
        var earned = new List<string>(crossed);
        if (attempt is { CaptureKind: "whole-book", AccuracyPct: >= 100 })
            earned.Insert(earned.Contains(FirstBook) ? 1 : 0, PerfectScore);
        if (crossed.Except(Crossed(readings.Where(r => r.SessionId != attemptId).ToList())).Any())
            earned.Add(HighFlyer);
        return earned;
    }

    /// <summary>The first-crossing badges: completed books (one, five) and the best weekly streak.</summary>
    private static List<string> Crossed(IReadOnlyList<SessionScore> readings)
    {
        var books = readings.Where(r => r.CaptureKind == "whole-book" && r.BookId is not null).Select(r => r.BookId).Distinct().Count();
        // Weeks as the day number of their Monday; the best streak is the longest run a week apart.
        var weeks = readings.Select(r => DateOnly.FromDateTime(r.StartedAt.LocalDateTime))
            .Select(d => d.DayNumber - ((int)d.DayOfWeek + 6) % 7).Distinct().Order().ToList();
        int streak = 0, best = 0;
        for (var i = 0; i < weeks.Count; i++)
            best = Math.Max(best, streak = i > 0 && weeks[i] - weeks[i - 1] == 7 ? streak + 1 : 1);
        var crossed = new List<string>();
        if (books >= 1) crossed.Add(FirstBook);
        if (best >= StreakService.WeeklyThreshold) crossed.Add(WeeklyStreak);
        if (books >= 5) crossed.Add(FiveBooks);
        return crossed;
    }
}
