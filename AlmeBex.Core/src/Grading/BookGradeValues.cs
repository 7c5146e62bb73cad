namespace AlmeBex.Core.Grading;

/// <summary>
/// The grade values known about a book: a numeric reading grade, a band label and a complexity string.
/// </summary>
public readonly record struct BookGradeValues(int? ReadingGrade, string BandLabel, string Complexity)
{
    /// <summary>The value carrying no grade data.</summary>
    public static readonly BookGradeValues None = new BookGradeValues(null, null, null);

    /// <summary>True when at least one of the three fields carries a value.</summary>
    public bool HasAny =>
        ReadingGrade.HasValue
        || !string.IsNullOrWhiteSpace(BandLabel)
        || !string.IsNullOrWhiteSpace(Complexity);
}
