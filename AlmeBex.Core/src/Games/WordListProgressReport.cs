using AlmeBex.Core.Spelling;

namespace AlmeBex.Core.Games;

/// <summary>What a finished wordlist exercise surfaced for the reader: the weak and close
/// items, the tone issues, the overall accuracy and a suggested next step.</summary>
public sealed record WordListInsight
{
    /// <summary>
    /// The Has flags below read Count straight off these lists, so each must be set to a list,
    /// empty when nothing was found, never null.
    /// </summary>
    public required IReadOnlyList<WordListItemOutcome> WeakItems { get; init; }
    public required IReadOnlyList<WordListItemOutcome> CloseItems { get; init; }
    public required IReadOnlyList<WordListToneIssue> ToneIssues { get; init; }
    public required double AccuracyPct { get; init; }
    public required WordListSuggestionKind Suggestion { get; init; }

    /// <summary>
    /// Reads only the count, so an insight with all three lists empty gives false on every flag,
    /// even when AccuracyPct is low.
    /// </summary>
    public bool HasWeakItems => WeakItems.Count > 0;
    public bool HasCloseItems => CloseItems.Count > 0;
    public bool HasToneIssues => ToneIssues.Count > 0;
}

/// <summary>One completed wordlist activity: a kind, when it finished, its mark, the item
/// tally, the book it belongs to and which lesson it was in. Nullable fields are absent when
/// they were not recorded, never zero, so <see cref="WordListProgressReport"/> can tell "no
/// mark recorded" apart from a mark of zero.</summary>
public sealed record WordListActivityFact(
    WordListActivityKind Kind,
    DateTimeOffset? CompletedAt,
    double? Mark,
    int? ItemsCorrect,
    int? ItemsTotal,
    Guid? BookId,
    int LessonNo);

/// <summary>Per-kind roll-up for one lesson or for a whole list: how many times the activity
/// was done and its average mark and item score. <see cref="AverageMark"/> is absent when no
/// entry carried a mark, so the UI can show a count alone rather than "0%" for a kind that
/// never recorded a mark.</summary>
public sealed record WordListActivityTotal(
    WordListActivityKind Kind,
    int Count,
    double? AverageMark,
    int ItemsCorrect,
    int ItemsTotal)
{
    /// <summary>
    /// False when no item was scored. Check it before turning ItemsCorrect and ItemsTotal into a
    /// ratio: 7 of 10 gives 0.7, but 0 of 0 would divide by zero.
    /// </summary>
    public bool HasItems => ItemsTotal > 0;
}

/// <summary>One lesson's progress: per-kind totals, the average and best mark, how many
/// activities were done and the item tally. <see cref="AverageMark"/> and
/// <see cref="BestMark"/> are absent when there is no mark, so a lesson never done reads as
/// "not started" rather than "0%".</summary>
public sealed record WordListLessonReport(
    int LessonNo,
    IReadOnlyList<WordListActivityTotal> ByKind,
    double? AverageMark,
    double? BestMark,
    int ActivitiesCount,
    int ItemsCorrect,
    int ItemsTotal);

/// <summary>A whole list's progress: every lesson's report, the average mark (absent when
/// there is none), the trend, the total number of activities and per-kind totals across the
/// whole list.</summary>
public sealed record WordListSetReport(
    IReadOnlyList<WordListLessonReport> Lessons,
    double? AverageMark,
    SpellingTrend Trend,
    int TotalActivities,
    IReadOnlyList<WordListActivityTotal> ByKind);

/// <summary>Progress across all recorded activity: the total number of activities, the
/// average mark, the number of practice days, the longest streak in days and per-kind
/// totals.</summary>
public sealed record WordListAllTimeReport(
    int TotalActivities,
    double? AverageMark,
    int PracticeDays,
    int LongestStreakDays,
    IReadOnlyList<WordListActivityTotal> ByKind);

/// <summary>
/// Computes the wordlist progress report from completed activity. UI-neutral: it returns
/// plain numbers for the shell to present.
/// </summary>
public static class WordListProgressReport
{
    /// <summary>The fixed kind order used for presentation, so the shell renders a stable row
    /// order rather than whatever order the caller's rows happened to be in.</summary>
    public static readonly IReadOnlyList<WordListActivityKind> KindOrder =
        [WordListActivityKind.Dictation, WordListActivityKind.Cloze];
}

/// <summary>The result of rescoring one lesson's exercise items: the items, the correct
/// count and the score.</summary>
public sealed record WordListRescore(
    IReadOnlyList<WordListItemOutcome> Items,
    int ItemsCorrect,
    double ScorePct);
