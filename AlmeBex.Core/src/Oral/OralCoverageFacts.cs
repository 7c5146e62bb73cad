namespace AlmeBex.Core.Oral;

/// <summary>
/// One graded turn as the coverage computation sees it:
/// only whether it was the child, the text to count words
/// in, and the spoken length when the speech recogniser measured one.
/// </summary>
public sealed record OralCoverageTurn(
    bool IsChild,
    string Text,
    int? DurationMs);

/// <summary>
/// The evidence of a finished run: how many prompts were asked, how many
/// the child answered, for how many milliseconds the child spoke, how many
/// of those answers were longer than one word and the words the speech
/// band rested on.
/// </summary>
public sealed record OralCoverageFacts(
    int Asked,
    int Answered,
    int? SpokeMs,
    int LongerAnswers,
    IReadOnlyList<string> BandWords,
    int? BandCeiling);
