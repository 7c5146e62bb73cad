using System.Diagnostics.CodeAnalysis;

namespace AlmeBex.Core.Audio.Pitch;

/// <summary>
/// Grade of one Mandarin syllable's realized tone against its expected tone.
/// Cross-platform — value carrier over the <see cref="MandarinTone"/> enum.
/// </summary>
public sealed record SyllableToneResult(
    string Character,
    int ExpectedTone,
    MandarinTone DetectedTone,
    bool IsCorrect,
    double Confidence);

/// <summary>One utterance's graded syllables plus the headline accuracy.
/// Cross-platform — value carrier.</summary>
public sealed record ToneAnalysis(IReadOnlyList<SyllableToneResult> Syllables)
{
    /// <summary>Share of syllables graded correct, 0..1; 0 when there are none.</summary>
    public double ToneAccuracy => Syllables == null || Syllables.Count == 0
        ? 0
        : Syllables.Count(s => s.IsCorrect) / (double)Syllables.Count;
}
