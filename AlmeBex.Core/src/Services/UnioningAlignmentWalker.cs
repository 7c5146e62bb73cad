using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>Walks an alignment by reference position, a position counting as read when any entry matched it.</summary>
internal static class UnioningAlignmentWalker
{
    /// <summary>
    /// How many trailing reference units come after the last window of <paramref name="tailLength"/>
    /// units that was read well enough; all of them when no window was.
    /// </summary>
    public static int GetUnreadTailUnits(IReadOnlyList<CharAlignment> alignment, int referenceUnitCount,
        int tailLength, double tailMatchThreshold)
    {
        var read = new bool[referenceUnitCount];
        foreach (var a in alignment)
        {
            if (a.Kind == AlignmentType.Match && a.ReferenceIndex >= 0 && a.ReferenceIndex < referenceUnitCount)
                read[a.ReferenceIndex] = true;
        }

        for (var end = referenceUnitCount; end >= tailLength && end > 0; end--)
        {
            var matched = 0;
            for (var i = end - tailLength; i < end; i++)
                if (read[i]) matched++;
            if (matched >= tailLength * tailMatchThreshold)
                return referenceUnitCount - end;
        }
        return referenceUnitCount;
    }
}
