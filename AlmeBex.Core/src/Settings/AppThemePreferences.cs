using System.Text.Json;

namespace AlmeBex.Core.Settings;

/// <summary>The app theme the user picked ("Default" for the device's, "Light" or "Dark"), kept as JSON in the app's config folder.</summary>
public sealed class AppThemePreferences
{
    private const string DeviceTheme = "Default";

    public static AppThemePreferences Instance { get; } = new();

    private static string FilePath => Path.Combine(LocalPaths.Config, "theme.json");

    /// <summary>The saved theme name; "Default" when none is saved or the file can't be read.</summary>
    public string Load()
    {
        try
        {
            return File.Exists(FilePath) && JsonSerializer.Deserialize<string>(File.ReadAllText(FilePath)) is { Length: > 0 } saved
                ? saved
                : DeviceTheme;
        }
        catch (Exception)
        {
            return DeviceTheme;
        }
    }
}
