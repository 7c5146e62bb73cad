using AlmeBex.Core.Games;
using AlmeBex.Core.Recall;

namespace AlmeBex.ViewModels;

/// <summary>
/// Everything needed to email one Minigame session's report (Notes §6.1).
/// Built fresh on Send, so the body always reflects the element's current state.
/// </summary>
public sealed record WordListSessionReportRequest(
    WordListSessionKind Kind,
    string ReaderName,
    string ListTitle,
    string LessonLabel,
    DateTimeOffset When,
    string ScoreText,
    string DurationText,
    string SecondaryText,
    bool Completed,
    IReadOnlyList<WordListItemOutcome> Items,
    IReadOnlyList<string> AnalysisLines,
    string SuggestionText,
    string? AppVersion = null,
    string? Language = null,
    Guid? ActivityId = null,
    /// <summary>True only when opened from the session-history row (Notes §7), which
    /// is what enables deleting that saved record.</summary>
    bool CanDelete = false,
    /// <summary>Which reader the session belongs to. Lets the report be sent
    /// from a row in the Library or Report Analysis screens; null falls back
    /// to the identity store's active reader.</summary>
    Guid? ReaderId = null,
    /// <summary>Blob key of the on-device session recording (Notes §10.1), or
    /// null. Null while the clip is still uploading — the PDF covers it.</summary>
    string? RecordingBlobPath = null,
    /// <summary>Answer-recall matches, target-to-response (Notes §9.6) — a
    /// <see cref="RecallAnswerLine"/> per picture that was named. Sent with an
    /// empty <see cref="Items"/>, so the report leads with the recall section.</summary>
    IReadOnlyList<RecallAnswerLine>? RecallAnswers = null
);
