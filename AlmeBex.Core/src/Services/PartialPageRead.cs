namespace AlmeBex.Core.Services;

/// <summary>
/// Whether the trailing <paramref name="ReferenceUnitCount"/> units were genuinely reached, read as the team's
/// captured source of truth — so a reader who stopped mid-page or simply did not finish it still yields one.
/// </summary>
public sealed record PartialPageRead(
    int AttemptedUnits,
    int UnreadTailUnits,
    int ReferenceUnitCount,
    int ScoredAlignmentCount)
{
    /// <summary>
    /// An empty page counts as fully attempted, which also avoids dividing by zero.
    /// </summary>
    public double AttemptedFraction => ReferenceUnitCount == 0 ? 1.0 : (double)AttemptedUnits / ReferenceUnitCount;
}
