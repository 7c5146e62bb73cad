/*
 * Compares a word's expected Mandarin tones with the tones measured from its recording. It returns
 * a verdict plus a source string naming the check that decided it. Evaluate checks in a fixed
 * order: audio present, pinyin present, any tone digits, measurements present, then a
 * syllable-by-syllable match.
 */
namespace AlmeBex.Core.Oral;

public enum ToneCompareVerdict
{
    Pass,
    PartialPass,
    Miss,
    Unsupported,
    Unavailable,
    NoAudio,
}

/// <summary>
/// A word's expected tones (its tone sequence, digits 1-5) set against the tones measured in its recording,
/// syllable by syllable.
/// </summary>
public sealed record ToneCompareResult(
    ToneCompareVerdict Verdict,
    string Source,
    IReadOnlyList<int>? ExpectedTones,
    IReadOnlyList<int>? DominantHits,
    string? DominantShape)
{
    public static ToneCompareResult Evaluate(string? toneSequence, double? audioSeconds,
        IReadOnlyList<int>? dominantHits, IReadOnlyList<int>? profileTones)
    {
        // Null, zero or negative seconds give NoAudio before the pinyin is looked at.
        if (audioSeconds is not > 0)
            return new(ToneCompareVerdict.NoAudio, "no_audio", null, null, null);
        // Keeps only digits 1-5, so "ni3hao3" gives [3,3]. A null sequence stays null, and one
        // with no digits gives an empty list.
        var expected = toneSequence?.Where(c => c is >= '1' and <= '5').Select(c => c - '0').ToList();
        if (expected is null)
            return new(ToneCompareVerdict.Unavailable, "no_pinyin", null, null, null);
        if (expected.Count == 0)
            return new(ToneCompareVerdict.Unsupported, "not_mandarin", null, null, null);
        // profileTones is used only when dominantHits is null; an empty dominantHits list still
        // ends as frame_unavailable.
        var measured = dominantHits ?? profileTones;
        if (measured is not { Count: > 0 })
            return new(ToneCompareVerdict.Unavailable, "frame_unavailable", expected, null, null);
        // Zip pairs only up to the shorter list. For expected [3,3] and measured [3,3,4], there
        // are 2 matches but the counts differ, so the verdict is PartialPass rather than Pass.
        var matches = expected.Zip(measured).Count(p => p.First == p.Second);
        var verdict = matches == expected.Count && measured.Count == expected.Count ? ToneCompareVerdict.Pass
            : matches > 0 ? ToneCompareVerdict.PartialPass
            : ToneCompareVerdict.Miss;
        // Picks the most frequent measured tone, and the stable sort lets the first-seen tone win
        // ties. For example, [4,2,4] gives 4, which is "falling".
        var dominant = measured.GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key;
        return new(verdict, "pitch_measured", expected, measured, ShapeOf(dominant));
    }

    /// <summary>The pitch shape of a tone: 1 level, 2 rising, 3 dipping, 4 falling, else neutral.</summary>
    public static string ShapeOf(int tone) => tone switch
    {
        1 => "level",
        2 => "rising",
        3 => "dipping",
        4 => "falling",
        _ => "neutral",
    };
}
