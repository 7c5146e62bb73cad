namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// Stable identifiers for the Identity roles.
/// </summary>
public static class UserRoles
{
    /// <summary>
    /// Only the string value counts as the role name, so the value must stay fixed even if the
    /// constant is renamed.
    /// </summary>
    public const string Reader = "Reader";

    /// <summary>A licence holder acting as a parent to recorded family members. Policies
    /// reference this constant rather than repeating the literal, so a rename here is one edit.</summary>
    public const string Parent = "Parent";

    /// <summary>Role for managing family members.</summary>
    public const string FamilyManager = "FamilyManager";

    /// <summary>The roles, in creation order.</summary>
    public static readonly string[] All = [Reader, Parent, FamilyManager];
}
