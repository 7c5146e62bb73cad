/*
 * Trend values; None is the zero value, so an unset trend reads None.
 */
namespace AlmeBex.Core.Spelling;

public enum SpellingTrend
{
    None,
    Improving,
    Steady,
    Slipping,
}
