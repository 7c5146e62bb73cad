namespace AlmeBex.Core.Grading;

/// <summary>
/// A title's resolved grade: the values the catalogue row carries and the source that supplied them.
/// </summary>
public readonly record struct ResolvedBookGrade(BookGradeValues Values, BookGradeSource Source)
{
    /// <summary>The numeric reading grade.</summary>
    public int? ReadingGrade => Values.ReadingGrade;

    /// <summary>The band label.</summary>
    public string BandLabel => Values.BandLabel;

    /// <summary>True when the values came from a reader-specific source.</summary>
    public bool IsReaderSpecific => Source is BookGradeSource.Devised or BookGradeSource.NativePublisher;
}
