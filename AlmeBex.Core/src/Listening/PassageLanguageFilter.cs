/*
 * Declares an empty static class in the listening namespace, with no members.
 */
namespace AlmeBex.Core.Listening;

public static class PassageLanguageFilter
{
}
