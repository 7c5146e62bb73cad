/*
 * The two license tier names, as PascalCase string constants.
 */
namespace AlmeBex.Licensing.Contracts;

public static class LicenseTiers
{
    public const string Individual = "Individual";
    public const string Family = "Family";
}
