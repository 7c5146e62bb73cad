using System;
using System.Text.Json;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Latest-per-(language, report month) collapse of assessment marks.
/// </summary>
public static class AssessmentMarkHistory
{
    /// <summary>
    /// Inputs the caller guarantees survived canonical eligibility.
    /// </summary>
    public static IReadOnlyList<AssessmentMark> Collapse(IEnumerable<AssessmentMark> eligibleMarks)
    {
        // Per language and month, the latest CreatedAt wins, then the highest Revision, then the
        // highest Id; output is sorted by month only.
        ArgumentNullException.ThrowIfNull(eligibleMarks);

        // OrderBy is stable (insertion order preserved among ties).
        return [.. eligibleMarks
            .GroupBy(m => (m.Language, m.ReportMonth))
            .Select(group => group.OrderBy(m => m.CreatedAt).ThenBy(m => m.Revision).ThenBy(m => m.Id).Last())
            .OrderBy(m => m.ReportMonth)];
    }
}
