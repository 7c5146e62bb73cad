namespace AlmeBex.Core.Assistant.Actions;

/// <summary>Validates assistant-proposed action plans.</summary>
public static class ActionPlanParser
{
  /// <summary>
  /// Roles combine as bit flags: MustBeAbsentOrNull is 1, DirectoryIfPresent is 2.
  /// </summary>
  [Flags]
  private enum PathRole
  {
    Required,
    MustBeAbsentOrNull,
    DirectoryIfPresent,
  }
}
