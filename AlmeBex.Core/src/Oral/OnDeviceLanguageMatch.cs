/*
 * Holds two private minimum counts: twelve Latin words and thirteen Latin letters.
 */
namespace AlmeBex.Core.Oral;

public static class OnDeviceLanguageMatch
{
    private const int ExpectedMinLatinWords = 12;
    private const int ExpectedMinLatinLetters = 13;
}
