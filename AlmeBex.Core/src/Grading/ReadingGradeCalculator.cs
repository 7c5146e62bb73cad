namespace AlmeBex.Core.Grading;

using AlmeBex.Core.Text;

/// <summary>Grades a Chinese text against the HSK lists: the grade sits at the highest level
/// whose coverage reaches the target (default 90%).</summary>
public sealed class ReadingGradeCalculator
{
    public const int DefaultMinGradedChars = 50;

    private readonly HskCharacterData hsk;
    private readonly ICedictService cedict;
    /// <summary>
    /// A fraction, not a percentage: 0.9 means nine in ten characters must be covered.
    /// </summary>
    private readonly double coverageTarget;
    private readonly int minGradedChars;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public ReadingGradeCalculator(HskCharacterData? hsk = null, double coverageTarget = 0.9,
        ICedictService? cedict = null, int minGradedChars = DefaultMinGradedChars)
    {
        // Falling back to the shared default means the character resource is loaded once, however
        // many calculators exist.
        this.hsk = hsk ?? HskCharacterData.Default;
        this.coverageTarget = coverageTarget;
        this.cedict = cedict ?? CedictService.Default;
        this.minGradedChars = minGradedChars;
    }
}
