using System.Globalization;
using Windows.Media.SpeechSynthesis;

namespace AlmeBex.Services;

/// <summary>
/// Formatting + accent-preference helpers for TTS voices, shared by the in-page
/// Listen button and the Settings voices UI.
/// </summary>
public static class TtsVoiceFormatter
{
    /// <summary>
    /// English-only: the real regional accents preferred when the user has chosen
    /// a specific accent.
    /// </summary>
    public static bool IsPreferredEnglishRegion(string tag) =>
        tag is "en-US" or "en-GB" or "en-AU" or "en-CA" or "en-IN" or "en-NZ" or "en-IE";

    /// <summary>
    /// Display name for a language tag such as "yue-CN"; an empty string for a
    /// blank tag.
    /// </summary>
    public static string DisplayLanguageOrFallback(string tag) =>
        string.IsNullOrWhiteSpace(tag) ? "" :
        tag.Split('-')[0] switch
        {
            "yue" => "粤语",   // Cantonese.
            _ => new CultureInfo(tag).DisplayName,
        };
}
