namespace AlmeBex.Core.Composition;

/// <summary>
/// Mapping from a reading history to the panel's numbers.
/// </summary>
public static class LiveSpellingSection
{
}
