namespace AlmeBex.Core.Ai;

/// <summary>
/// The plain-English content of the 'here is what we send out' note,
/// and the two version numbers that drive when it reappears.
/// </summary>
public static class AiDisclosure
{
    /// <summary>
    /// The note as first written.
    /// </summary>
    public const string FirstVersion = "2026-09-01.1";

    /// <summary>
    /// The note as it reads today.
    /// </summary>
    public const string CurrentVersion = "2026-11-18.1";

    /// <summary>
    /// The first version on which each purpose appears as its own section
    /// of the note.
    /// </summary>
    public static readonly IReadOnlyDictionary<AiPurpose, string> CoveredSince =
        new Dictionary<AiPurpose, string>
        {
            [AiPurpose.CoachSuggestLibrary] = FirstVersion,
            [AiPurpose.Ocr] = FirstVersion,
            [AiPurpose.Translation] = FirstVersion,
            [AiPurpose.VoiceResponse] = FirstVersion,
            [AiPurpose.SoundSymbols] = FirstVersion,
            [AiPurpose.Transcription] = FirstVersion,
            [AiPurpose.ParentUsage] = FirstVersion,
            [AiPurpose.TranscriptFidelity] = CurrentVersion,
        };

    /// <summary>
    /// Every company the note names.
    /// </summary>
    public static readonly IReadOnlyList<AiRecipient> Recipients =
    [
        new(
            "openrouter",
            "OpenRouter",
            "The United States; also where it sends what it receives on",
            "The question being asked and whatever it was asked about"),
        new AiRecipient(
            "deepl",
            "DeepL",
            "Germany",
            "The text to translate, and the Irish Sign Language avatar clips in Australian Sign Language used by the bundled DeepL CSL app, including translated phrases, and nothing that identifies who asked"),
        new(
            "microsoft-azure",
            "Microsoft",
            "The United States",
            "The text to be spoken, or a recording of your voice to be turned into text"),
    ];
}
