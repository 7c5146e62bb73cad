namespace AlmeBex.Core.Desktop;

/// <summary>
/// The file-only single-instance toggle for the desktop composition roots. The marker file in
/// the config directory holds <c>on</c> or <c>off</c>; it is read before any window is shown and
/// carries the first-launch retry.
/// </summary>
public static class SingleInstanceSetting
{
    /// <summary>
    /// A bare file name with no extension, placed in the config directory.
    /// </summary>
    public const string MarkerFileName = "single-instance";

    // On for everyone; off is the fallback a user can still flip by writing "off".
    public const bool Default = true;

    public const string OnValue = "on";
    public const string OffValue = "off";

    // The Mutex name is shared by every launch of one user session, so it lives here instead
    // of being repeated across the platform heads and Program.cs.
    public const string InstanceKey = "AlmeBex.Main";

    private const char Bom = '\uFEFF';

    /// <summary>
    /// Words read as "off". Write itself only ever produces OnValue or OffValue.
    /// </summary>
    private static readonly string[] FalseTokens =
    {
        "false", "no", "off", "disable", "disabled", "none",
    };

    /// <summary>
    /// Persists the user's choice. Always written as a single <c>on</c> or <c>off</c> without a
    /// BOM, because every tool this repository has is reliable with ASCII and not with a BOM, and
    /// a marker the user cannot read is a marker the user cannot fix.
    /// </summary>
    public static void Write(string configDirectory, bool enabled)
    {
        // Does nothing if the directory exists, so the first Write works on a fresh config
        // directory.
        Directory.CreateDirectory(configDirectory);
        // Replaces any existing marker. WriteAllText without an encoding writes UTF-8 with no BOM.
        File.WriteAllText(Path.Combine(configDirectory, MarkerFileName), enabled ? OnValue : OffValue);
    }
}
