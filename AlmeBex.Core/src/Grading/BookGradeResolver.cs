using System.Text.RegularExpressions;

namespace AlmeBex.Core.Grading;

/// <summary>
/// Product rule for where a catalogue row's grade values come from.
/// </summary>
public static class BookGradeResolver
{
    /// <summary>Matches an inline grade qualifier in a band label.</summary>
    private static readonly Regex GradeQualifier = new Regex(
        @"\s*\bgrade\s+[KBMAO]\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
}
