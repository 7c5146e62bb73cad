/*
 * Declares an empty static class in the literacy namespace, with no members.
 */
namespace AlmeBex.Core.Literacy;

public static class LetterReversalDetector
{
}
