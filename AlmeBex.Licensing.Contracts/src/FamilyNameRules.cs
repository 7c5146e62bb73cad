/*
 * Defines family-name problem codes and a 100-character length cap.
 */
namespace AlmeBex.Licensing.Contracts;

public enum FamilyNameProblem
{
    None = 0,
    Empty = 1,
    TooLong = 2,
    ControlCharacter = 3,
}

public static class FamilyNameRules
{
    public const int MaxLength = 100;
}
