/*
 * Holds the space, carriage-return and line-feed characters in one array.
 */
namespace AlmeBex.Core.Text;

public static class ChineseTextExtractor
{
    private static readonly char[] allSpace = [' ', '\r', '\n'];
}
