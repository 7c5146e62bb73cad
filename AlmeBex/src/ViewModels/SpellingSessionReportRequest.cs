using AlmeBex.Core.Spelling;

namespace AlmeBex.ViewModels;

/// <summary>
/// Everything a completed session writes to the reports endpoint, gathered
/// in one value.
/// </summary>
public sealed record SpellingSessionReportRequest(
    Guid SessionId,
    Guid? BookId,
    int? SectionIndex,
    SpellingMode Mode,
    string ReaderName,
    string? BookTitle,
    string? LessonLabel,
    string Language,
    DateTimeOffset? CompletedAt,
    double? OverallMark,
    int WordsTotal,
    int WordsCorrect,
    DateTimeOffset? AnalysedAt = null,
    string? AnalysisAppVersion = null,
    Guid? ReaderId = null,
    bool IsWordList = false,
    bool CanEdit = true,
    int OtherReadersCount = 0,
    AlmeBex.Services.PhotoOrigin PhotoOrigin = AlmeBex.Services.PhotoOrigin.Unknown,
    bool IsRetired = false,
    bool IsSheetReview = false,
    bool IsReassessable = false,
    bool IsReassessCapped = false)
{
    /// <summary>The session's words, read when its submissions are not loaded.</summary>
    public IReadOnlyList<AlmeBex.Core.CloudBackend.Models.SpellingWord> Words { get; init; } = [];
}
