/*
 * Holds the settings of a Flesch-Kincaid scale: a language tag and minimum word and sentence
 * counts, stored as given with no range checks, plus a fixed scale id.
 */
namespace AlmeBex.Core.Grading;

using ToolGood.Words.Pinyin;
using AlmeBex.Core.Text;

/// <summary>Grades English text on the Flesch-Kincaid grade-level scale:
/// <c>0.39 * (words/sentences) + 11.8 * (syllables/words) - 15.59</c>.</summary>
public sealed class FleschKincaidReadingLevelScale : IReadingLevelScale
{
    /// <summary>
    /// Used when a caller omits minWords or minSentences.
    /// </summary>
    public const int DefaultMinWords = 50;
    public const int DefaultMinSentences = 3;

    private readonly string language;
    private readonly int minWords;
    private readonly int minSentences;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public FleschKincaidReadingLevelScale(string language = "en", int minWords = DefaultMinWords,
        int minSentences = DefaultMinSentences)
    {
        this.language = language;
        this.minWords = minWords;
        this.minSentences = minSentences;
    }

    /// <summary>
    /// Every instance returns this same id, whatever language or minimums it was built with.
    /// </summary>
    public string ScaleId
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => "flesch-kincaid";
    }
}
