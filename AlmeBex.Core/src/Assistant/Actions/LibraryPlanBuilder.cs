namespace AlmeBex.Core.Assistant.Actions;

/// <summary>
/// Plans library mutations.
/// </summary>
public static class LibraryPlanBuilder
{
}
