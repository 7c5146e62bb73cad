using System.Runtime.CompilerServices;
using ToolGood.Words.Pinyin;

namespace AlmeBex.Core.Text;

/// <summary>
/// A comparable line whose printed reading diverged from the engine's, so the on-screen word
/// chip could read either way.
/// </summary>
public sealed record PrintedPinyinDisagreement(
    int LineNumber, string Text, string Expected, string Printed, double Score);

/// <summary>
/// Compares a line's printed pinyin with the engine's reading. The constants below set how long a
/// line must be to compare and where a score turns from agreement into disagreement.
/// </summary>
public static class PrintedPinyinCheck
{
    // Long enough to be identifying; short words (和 / and) collide across languages.
    private const int MinComparableLength = 4;

    /// <summary>Every tone diverging on every character, which no language quite produces.</summary>
    private const double GarbageThreshold = 1.0;

    /// <summary>
    /// Kept below GarbageThreshold (1.0). That leaves the band from 0.6 up to 1.0 between a
    /// reportable disagreement and a line that diverges everywhere.
    /// </summary>
    private const double DisagreementThreshold = 0.6;

    private const double FullWeight = 1.0;

    /// <summary>
    /// Half of FullWeight: two half-weighted differences add up to one full one (0.5 + 0.5 = 1.0).
    /// </summary>
    private const double HalfWeight = 0.5;

    // A catalogue assertion, not a wrong reading: each name is spoken letter by letter in the
    // reader's language rather than as an English word, and the engine sees AI as 爱.
    private static readonly HashSet<string> KnownForeignRomanisations =
        new(StringComparer.Ordinal)
        {
            "ài",    // the letters A and I, tone 1
            "kǎi",   // the letters K and I, tone 3
            "āi",    // the letter A on its own, tone 1
            "æ̀i",
            "ɛːp",
            "ào",    // the letters A and O, tone 4
        };
}

public static class VoiceLanguagePreference
{
    // BCP-47 base languages, most to least specific within each family.
    private static readonly IReadOnlyDictionary<string, string[]> Chain =
        new Dictionary<string, string[]>
        {
            ["zh-CN"] = ["zh-CN", "cmn-CN", "zh"],
            ["zh-HK"] = ["zh-HK", "cmn-HK", "yue"],
            ["zh-TW"] = ["zh-TW", "cmn-TW"],
        };
}

public static class VoiceNameText
{
    /// <summary>Suffixes that mark the enhanced quality tier across engines.</summary>
    private static readonly string[] QualityMarkers = ["enhanced", "neural", "premium"];

    /// <summary>
    /// Markers of a cloud voice: Microsoft's online voices say "Online", Edge-language voices
    /// say "Natural", and Google Speech Services' cloud voices carry "network".
    /// </summary>
    private static readonly string[] CloudMarkers = ["network", "neural", "online", "natural"];
}
