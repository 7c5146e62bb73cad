namespace AlmeBex.Core.Grading;

/// <summary>The method-specific detail for an English/Flesch-Kincaid grading, other-language
/// twin of <see cref="ReadingGradeResult"/>.</summary>
public sealed record EnglishReadabilityDetail
{
    public EnglishReadabilityDetail()
    {
    }

    public int Words { get; init; }

    public int Sentences { get; init; }

    public int Syllables { get; init; }

    public double GradeLevel { get; init; }

    /// <summary>
    /// The first ratio in the formula: 100 words over 5 sentences gives 20.
    /// </summary>
    public double WordsPerSentence { get; init; }

    public double SyllablesPerWord { get; init; }
}
