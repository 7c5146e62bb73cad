namespace AlmeBex.Core.Voice;

/// <summary>
/// Filters and names installed platform voices.
/// </summary>
public static class PlatformVoiceCatalogue
{
}
