/*
 * License status names are kept as PascalCase string constants rather than an enum, so they travel
 * as plain text.
 */
namespace AlmeBex.Licensing.Contracts;

public static class LicenseStatuses
{
    public const string Active = "Active";
    public const string Suspended = "Suspended";
    public const string Revoked = "Revoked";
    public const string Manual = "Manual";
    public const string Trialing = "Trialing";
    public const string None = "None";
}
