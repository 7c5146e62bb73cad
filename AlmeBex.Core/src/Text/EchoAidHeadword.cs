/*
 * Holds the ASCII and full-width closing parentheses in one array.
 */
namespace AlmeBex.Core.Text;

public static class EchoAidHeadword
{
    private static readonly char[] qualifierClose = [')', '）'];
}
