namespace AlmeBex.Core.Maths;

/// <summary>Grades a round against the player's best before it.</summary>
public static class TestGrader
{
    /// <summary>A one-line finding: a new best, equal to the best, or the score as a share.</summary>
    public static string ReadFinding(int correct, int asked, int bestBefore)
    {
        if (asked == 0)
            return string.Empty;
        int pct = (int)Math.Round(correct * 100.0 / asked);
        if (correct > bestBefore)
            return bestBefore == 0 ? $"{correct} af {asked} ({pct} %)" : $"Ny rekord: {correct} af {asked} ({pct} %)";
        return correct == bestBefore ? $"Lige så godt som din bedste: {correct} af {asked}" : $"{correct} af {asked} ({pct} %) · bedste {bestBefore}";
    }
}
