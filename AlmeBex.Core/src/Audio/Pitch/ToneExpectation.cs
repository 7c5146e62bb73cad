namespace AlmeBex.Core.Audio.Pitch;

/// <summary>
/// One syllable's expected Mandarin tone, for grading a learner's realization of that syllable.
/// Cross-platform — pure data carrier.
/// <para><paramref name="Character"/> is the display carrier. <paramref name="ExpectedTone"/> uses
/// the 1–5 convention, 5 being the neutral tone.</para>
/// </summary>
public sealed record ToneExpectation(
    string Character,
    int ExpectedTone,
    IReadOnlyList<int> AcceptableTones)
{
    /// <summary>True for the neutral tone (5).</summary>
    public bool IsNeutral => ExpectedTone == 5;

    /// <summary>True when the expected tone is one of the four full tones (1–4).</summary>
    public bool IsGradable => (ExpectedTone >= 1) && (ExpectedTone <= 4);
}
