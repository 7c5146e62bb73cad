namespace AlmeBex.ViewModels;

/// <summary>
/// Maps a practice outcome to an intelligible user-facing card.
/// </summary>
public sealed record SpellingResultCard(
    string WordText,
    string? Pinyin,
    bool HasPinyin,
    string VerdictEmoji,
    string StatusText,
    string Notes,
    bool HasNotes,
    string? ComponentFeedback,
    bool HasComponentFeedback,
    string? Suggestion,
    bool HasSuggestion,
    bool NeedsParentReview,
    // Extra trailing params with defaults keep positional callers unaffected.
    string? English = null,
    bool HasEnglish = false,
    string? ReportableText = null,
    bool IsReportable = false);
