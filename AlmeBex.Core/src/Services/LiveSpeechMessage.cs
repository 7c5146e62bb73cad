namespace AlmeBex.Core.Services;

/// <summary>
/// Localization contract for advanced availability detail. The follow-up string is resolved at the
/// UI boundary so Korean-localized language names can stay in Korean.
/// </summary>
public sealed record LiveSpeechMessage(
    string Key,
    string LanguageLabelKey,
    string RawLanguage)
{
    /// <summary>
    /// False only when both keys are null or empty, so either value alone asks for a name.
    /// </summary>
    public bool NeedsLanguageName => !string.IsNullOrEmpty(LanguageLabelKey) || !string.IsNullOrEmpty(RawLanguage);
}
