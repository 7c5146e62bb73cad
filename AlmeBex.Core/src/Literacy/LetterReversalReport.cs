/*
 * Holds two constants: a trend tolerance of ten percent and three focus letters.
 */
namespace AlmeBex.Core.Literacy;

public static class LetterReversalReport
{
    public const double TrendTolerancePct = 10.0;
    public const int MaxFocusLetters = 3;
}
