namespace AlmeBex.Core.Grading;

/// <summary>Grades Chinese text on the HSK 3.0 level scale by delegating to
/// <see cref="ReadingGradeCalculator"/>.</summary>
public sealed class HskReadingLevelScale : IReadingLevelScale
{
    private readonly ReadingGradeCalculator calculator;

    /// <summary>The optional <paramref name="calculator"/> lets callers inject a custom
    /// calculator; by default a new <see cref="ReadingGradeCalculator"/> is used.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public HskReadingLevelScale(ReadingGradeCalculator? calculator = null)
    {
        // A null argument gets a fresh calculator with the shared HSK data and the 90% coverage
        // target.
        this.calculator = calculator ?? new ReadingGradeCalculator();
    }

    /// <summary>
    /// Reported as "hsk3" because this scale grades against the HSK 3.0 lists.
    /// </summary>
    public string ScaleId
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => "hsk3";
    }
}
