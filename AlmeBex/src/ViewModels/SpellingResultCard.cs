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
    bool IsReportable = false,
    bool? IsCorrect = null,
    bool IsFound = true,
    string? Reply = null)
{
    /// <summary>The word as set.</summary>
    public string OriginalText => WordText;

    /// <summary>Read on the sheet and marked wrong.</summary>
    public bool IsIncorrect => IsFound && IsCorrect == false;

    /// <summary>Not found on the sheet: left blank.</summary>
    public bool IsErroneousAndBlank => !IsFound;

    /// <summary>Anything but a right answer: the row shows its badges and the word to hear again.</summary>
    public bool IsBlankAndNotErroneous => IsCorrect != true;

    /// <summary>What the student wrote, as one page per reading.</summary>
    public IReadOnlyList<string> Pages => Reply is { Length: > 0 } ? [Reply] : [];

    /// <summary>The page shown.</summary>
    public string? Page { get; set; } = Reply;
}
