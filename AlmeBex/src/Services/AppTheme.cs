using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

/// <summary>
/// Reads a saved theme name ("Default", "Light", "Dark") as light or dark. In the app's own namespace, so it
/// is not confused with the Uno.Extensions.Toolkit enum of the same name.
/// </summary>
public static class AppTheme
{
    /// <summary>"Dark" is dark and "Light" light; any other name follows the app's theme, which is the device's.</summary>
    public static bool IsDark(string theme) => theme switch
    {
        "Dark" => true,
        "Light" => false,
        _ => Application.Current?.RequestedTheme == ApplicationTheme.Dark,
    };
}
