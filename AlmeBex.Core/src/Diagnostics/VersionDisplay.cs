namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Display strings for version-gate verdicts.
/// </summary>
public static class VersionDisplay
{
}
