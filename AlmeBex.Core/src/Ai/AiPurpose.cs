namespace AlmeBex.Core.Ai;

/// <summary>What a request to an AI provider is for; consent is given per purpose.</summary>
public enum AiPurpose
{
    BookContentFetch,
    CoachSuggestLibrary,
    DiagnosticsTriage,
    Editorial,
    FirstReading,
    LearningPath,
    Lexicon,
    Ocr,
    PageText,
    ParentUsage,
    PinyinList,
    Reader,
    SingleParagraph,
    SoundSymbols,
    TranscriptFidelity,
    Transcription,
    TranslateList,
    Translation,
    VoiceResponse,
}
