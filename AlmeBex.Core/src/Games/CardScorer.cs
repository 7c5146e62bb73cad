/*
 * Turns an alignment percentage into points and a verdict, and uses the optional tone accuracy
 * only to change the verdict of a perfect reading.
 */
using AlmeBex.Core.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Games;

public static class CardScorer
{
    public const double PerfectThreshold = 99.5;
    public const double CloseThreshold = 70.0;
    public const double PartialThreshold = 40.0;
    /// <summary>
    /// A null tone accuracy never compares below this, so a perfect reading without tone data stays
    /// Correct.
    /// </summary>
    public const double ToneDemotionThreshold = 0.5;

    /// <summary>Five points for a perfect reading, three for a close one, one for a partial one.</summary>
    public static CardScore Score(double alignmentPct, double? toneAccuracy = null)
    {
        // For example, 75 scores 3 points and 39.9 scores 0.
        int points = alignmentPct >= PerfectThreshold ? 5 : alignmentPct >= CloseThreshold ? 3 : alignmentPct >= PartialThreshold ? 1 : 0;
        var verdict = alignmentPct >= PerfectThreshold
            ? toneAccuracy < ToneDemotionThreshold ? CardVerdict.CorrectChar : CardVerdict.Correct
            : CardVerdict.MostlyCorrect;
        return new CardScore(points, alignmentPct, toneAccuracy, verdict);
    }
}
