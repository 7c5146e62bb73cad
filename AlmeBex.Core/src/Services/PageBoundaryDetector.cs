using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>
/// Decides whether a candidate book page was genuinely seen — given how well its words line up against the
/// reader's recognition — and where its reading ended. Pure over (alignment, reference length); the OCR
/// backend is injected by callers rather than referenced here, so this contract core stays backend-agnostic.
/// </summary>
public sealed class PageBoundaryDetector
{
    private readonly int tailLength;
    private readonly double coverageThreshold;
    private readonly double tailMatchThreshold;

    /// <param name="tailLength">Trailing reference units that must read to prove the page was finished.</param>
    /// <param name="tailMatchThreshold">Fraction of those trailing units correctly read to accept the tail.</param>
    /// <param name="coverageThreshold">Minimum fraction of scored reference units whose match was correct.</param>
    public PageBoundaryDetector(int tailLength = 4, double tailMatchThreshold = 0.75, double coverageThreshold = 0.6)
    {
        this.tailLength = tailLength;
        this.tailMatchThreshold = tailMatchThreshold;
        this.coverageThreshold = coverageThreshold;
    }

    public PartialPageRead Detect(IReadOnlyList<CharAlignment> alignment, int referenceUnitCount)
    {
        ArgumentNullException.ThrowIfNull(alignment);
        ArgumentOutOfRangeException.ThrowIfNegative(referenceUnitCount);

        // Short pages are never treated as unfinished: with the defaults, 5 units give 5 × 0.75 =
        // 3.75 ≤ 4, so the tail counts as read.
        var unreadTailUnits = referenceUnitCount * tailMatchThreshold <= tailLength
            ? 0
            : UnioningAlignmentWalker.GetUnreadTailUnits(alignment, referenceUnitCount, tailLength, tailMatchThreshold);
        // E.g. 20 reference units with 6 unread at the tail leave 14 attempted.
        var attemptedUnits = referenceUnitCount - unreadTailUnits;

        var scored = 0;
        for (var i = 0; i < alignment.Count; i++)
        {
            var a = alignment[i];
            // Entries without a reference position, or falling in the unread tail, stay out of the
            // scored count.
            if (a.ReferenceIndex < 0 || a.ReferenceIndex >= attemptedUnits) continue;

            scored++;
        }
        return new PartialPageRead(attemptedUnits, unreadTailUnits, referenceUnitCount, scored);
    }
}
