/*
 * Immutable per-mode totals; HasWords is false unless WordsTotal exceeds zero.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingModeTotal(
    SpellingMode Mode,
    int Count,
    double? AverageMark,
    int WordsCorrect,
    int WordsTotal)
{
    public bool HasWords => WordsTotal > 0;
}
