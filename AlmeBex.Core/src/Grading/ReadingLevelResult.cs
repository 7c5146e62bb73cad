namespace AlmeBex.Core.Grading;

/// <summary>The language-neutral result of grading a text on a specific reading-level scale.
/// Chinese populates <see cref="Hsk"/>, English populates <see cref="English"/>.</summary>
public sealed record ReadingLevelResult
{
    public ReadingLevelResult()
    {
    }

    /// <summary>Language tag: <c>"zh"</c> or <c>"en"</c>.</summary>
    public string Language { get; init; }

    /// <summary>
    /// Matches the ScaleId of the scale that produced it, such as "hsk3" or "flesch-kincaid".
    /// </summary>
    public string ScaleId { get; init; }

    /// <summary>
    /// When false, Unavailable gives the reason and the grade fields carry no verdict.
    /// </summary>
    public bool HasGradableText { get; init; }

    /// <summary>Why no grade; <see cref="GradeUnavailableReason.None"/> for a gradable result.</summary>
    public GradeUnavailableReason Unavailable { get; init; }

    /// <summary>
    /// Counts characters for Chinese and words for English, so totals from the two languages do not
    /// compare directly.
    /// </summary>
    public int TotalUnits { get; init; }

    public int UniqueUnits { get; init; }

    public int ReadingGrade { get; init; }

    public ReadingComplexity Complexity { get; init; }

    public string BandLabel { get; init; }

    /// <summary>Chinese detail (populated only for Chinese scales; null for English).</summary>
    public ReadingGradeResult Hsk { get; init; }

    /// <summary>English detail (populated only for English scales; null for Chinese).</summary>
    public EnglishReadabilityDetail English { get; init; }
}
