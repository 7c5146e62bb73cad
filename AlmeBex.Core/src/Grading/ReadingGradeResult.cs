/*
 * An init-only result shape for one Chinese grading. Each property keeps its zero, null or
 * zero-valued enum default until an object initializer sets it.
 */
namespace AlmeBex.Core.Grading;

/// <summary>The grading verdict for one Chinese text against the HSK lists.</summary>
public sealed record ReadingGradeResult
{
    public ReadingGradeResult()
    {
    }

    public int TotalChars { get; init; }

    public int UniqueChars { get; init; }

    public int GradedChars { get; init; }

    public int? Hsk2Band { get; init; }

    public int? Hsk3Band { get; init; }

    public double Hsk2CoveragePct { get; init; }

    public double Hsk3CoveragePct { get; init; }

    public int BeyondHskUniqueChars { get; init; }

    public int ReadingGrade { get; init; }

    public ReadingComplexity Complexity { get; init; }

    public GradeUnavailableReason Unavailable { get; init; }

    public string HskBandLabel { get; init; }

    /// <summary>
    /// The string and list properties stay null unless an initializer sets them.
    /// </summary>
    public IReadOnlyList<int> Hsk3BandHistogram { get; init; }
}
