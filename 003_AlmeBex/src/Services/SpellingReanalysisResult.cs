namespace AlmeBex.Services;

/// <summary>
/// Every field is nullable, so a result may carry any subset of values; the three timing fields are
/// in milliseconds.
/// </summary>
public readonly record struct SpellingReanalysisResult(
    bool? IsCorrect,
    double? CorrectnessMark,
    int? DurationMs,
    int? SpeechStartMs,
    int? SpeechEndMs);
