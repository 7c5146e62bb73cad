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
    int? SpeechEndMs)
{
    /// <summary>
    /// The result of a classified attempt: heard or not, the share of the word's characters heard (0-100), the
    /// recording's length and the speech span from the transcript's segments. No attempt gives an empty result.
    /// </summary>
    public static SpellingReanalysisResult From(SpellingGuide.ClassifiedAttempt? attempt, string? unavailableDetail)
    {
        if (attempt is null)
            return new SpellingReanalysisResult(null, null, null, null, null);
        var segments = attempt.Transcript.Segments ?? [];
        return new SpellingReanalysisResult(
            attempt.Heard,
            attempt.HeardShare * 100,
            attempt.AudioSeconds is { } s ? (int)(s * 1000) : null,
            segments.Count > 0 ? (int)segments.Min(x => x.Start).TotalMilliseconds : null,
            segments.Count > 0 ? (int)segments.Max(x => x.End).TotalMilliseconds : null);
    }
}
