namespace AlmeBex.Core.Teaching;

/// <summary>
/// The parent-set sentence assignment and its daily rollover.
/// </summary>
public static class AssignmentRules
{
}
