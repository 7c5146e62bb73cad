/*
 * Lists four reading-complexity levels, starting from Unknown before Simple.
 */
namespace AlmeBex.Core.Grading;

public enum ReadingComplexity
{
    Unknown,
    Simple,
    Moderate,
    Complex,
}
