/*
 * Holds three length limits: five CJK characters, four words and twelve band words.
 */
namespace AlmeBex.Core.Oral;

public static class OralCoverage
{
    public const int LongerCjkChars = 5;
    public const int LongerWords = 4;
    public const int MaxBandWords = 12;
}
