/*
 * Maps a language tag to the on-device OCR engines to try for it, held in a fixed table of plan
 * records. Each plan names an ML Kit script, Apple Vision languages with a correction flag, an
 * optional Windows OCR language and whether RapidOCR applies. The table's keys are copied once
 * into an array to list the planned languages.
 */
using System.Collections.Frozen;

namespace AlmeBex.Core.Text;

/// <summary>The on-device OCR engines planned for one language.</summary>
public sealed record OnDeviceOcrPlan(
    string Language,
    MlKitScript MlKit,
    IReadOnlyList<string> AppleVisionLanguages,
    bool AppleVisionLanguageCorrection,
    string? WindowsOcrLanguage,
    bool RapidOcr)
{
    /// <summary>
    /// True when at least one engine is set; the "th" plan passes through its single Apple Vision
    /// language alone.
    /// </summary>
    public bool AnyEngine => this.MlKit != MlKitScript.None || AppleVisionLanguages.Count > 0 || WindowsOcrLanguage is not null || RapidOcr;
}

/// <summary>Pure function: plan[language] for the on-device OCR engines. No platform calls.</summary>
public static class OnDeviceOcrLanguages
{
    /// <summary>
    /// Keys match case-insensitively, so "ZH-HANT" finds the zh-Hant plan, whose Language is the
    /// script code "Hant".
    /// </summary>
    private static readonly Dictionary<string, OnDeviceOcrPlan> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zh-Hans"] = new("Hans", MlKitScript.Chinese, ["zh-Hans", "zh-HK", "zh-TW"], true, "zh-CN", true),
        ["zh-Hant"] = new("Hant", MlKitScript.Chinese, ["zh-TW", "zh-HK", "zh-Hans"], true, "zh-TW", true),
        ["en"] = new("Latn", MlKitScript.None, ["en-US", "en-GB", "en-AU", "en-CA", "en-IN"], true, null, false),
        ["es"] = new("Latn", MlKitScript.None, ["es-ES", "es-MX"], true, null, false),
        ["fr"] = new("Latn", MlKitScript.None, ["fr-FR", "fr-CA"], true, null, false),
        ["de"] = new("Latn", MlKitScript.None, ["de-DE", "de-AT"], true, null, false),
        ["pt-BR"] = new("Latn", MlKitScript.None, ["pt-BR", "pt-PT"], true, null, false),
        ["it"] = new("Latn", MlKitScript.None, ["it-IT"], true, null, false),
        ["ru"] = new("Cyrl", MlKitScript.None, ["ru-RU"], true, null, false),
        ["ja"] = new("Jpan", MlKitScript.Japanese, ["ja-JP"], false, null, true),
        ["ko"] = new("Kore", MlKitScript.Korean, ["ko-KR"], false, null, true),
        ["th"] = new("Thai", MlKitScript.None, ["th-TH"], false, null, false),
    };

    /// <summary>The languages that have a plan.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> PlannedLanguages { get; } = Table.Keys.ToArray();
}
