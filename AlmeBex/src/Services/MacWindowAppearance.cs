#nullable enable

namespace AlmeBex.Services;

/// <summary>
/// Hook for syncing Mac Catalyst window chrome with the reading background scheme;
/// a no-op in this build.
/// </summary>
internal static class MacWindowAppearance
{
    /// <summary>
    /// The empty body means calling it changes nothing in the window chrome.
    /// </summary>
    public static void Sync(string schemeId) { }
}
