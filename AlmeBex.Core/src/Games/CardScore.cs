/*
 * A graded round's record: each positional parameter is declared again as an init property.
 * IsCorrect treats three verdicts as correct, and the card engine's AllScored check relies on it.
 */
namespace AlmeBex.Core.Games;

/// <summary>One graded flash-card round: points, alignment, optional tone accuracy and verdict.</summary>
public sealed record CardScore(
        int Points,
        double AlignmentPct,
        double? ToneAccuracy,
        CardVerdict Verdict)
{
    public int Points { get; init; } = Points;

    public double AlignmentPct { get; init; } = AlignmentPct;

    public double? ToneAccuracy { get; init; } = ToneAccuracy;

    public CardVerdict Verdict { get; init; } = Verdict;

    /// <summary>
    /// Only Correct, CorrectTone and CorrectChar count as correct; any other verdict is incorrect
    /// whatever its Points.
    /// </summary>
    public bool IsCorrect
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => Verdict is CardVerdict.Correct or CardVerdict.CorrectTone or CardVerdict.CorrectChar;
    }
}
