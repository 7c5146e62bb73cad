namespace AlmeBex.Core.CloudBackend.Spelling;

/// <summary>The function's verdict on one written word.</summary>
public sealed record WordCorrectness(
    Guid WordId,
    bool Found,
    bool? IsCorrect,
    double? CorrectnessMark,
    string Note,
    string Confidence,
    string Transcription);

/// <summary>Per-word verdicts for a handwriting sheet, with the overall mark and feedback.</summary>
public sealed record HandwritingAssessment(
    IReadOnlyList<WordCorrectness> Words,
    double? OverallMark,
    string Feedback);
