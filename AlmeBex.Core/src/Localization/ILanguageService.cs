using System.Globalization;

namespace AlmeBex.Core.Localization;

/// <summary>The app's interface language: "Auto" (follow the system) or one supported tag.</summary>
public interface ILanguageService
{
    IReadOnlyList<AppLanguage> Available { get; }

    /// <summary>The chosen tag; null for Auto.</summary>
    string? SelectedTag { get; }

    bool IsAuto { get; }

    /// <summary>The tag in effect: the chosen one, or the system's best supported match.</summary>
    string EffectiveTag { get; }

    event EventHandler? LanguageChanged;

    /// <summary>Applies the persisted choice to the process; call once at start.</summary>
    void ApplyAtStartup();

    /// <summary>Chooses <paramref name="tag"/> (null = Auto); unsupported tags are ignored.</summary>
    void SetLanguage(string? tag);
}

/// <summary>One interface language the app ships.</summary>
public sealed record AppLanguage(string Tag, string DisplayName);

public static class AppLanguages
{
    public static IReadOnlyList<AppLanguage> Supported { get; } =
    [
        new("en-US", "English"),
        new("zh-CN", "中文（简体）"),
    ];

    public static bool IsSupported(string tag) =>
        Supported.Any(l => string.Equals(l.Tag, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The supported tag for a culture name: an exact match, else the first with the same
    /// language (zh-Hans-CN gives zh-CN), else English.
    /// </summary>
    public static string Resolve(string cultureName)
    {
        if (IsSupported(cultureName))
            return Supported.First(l => string.Equals(l.Tag, cultureName, StringComparison.OrdinalIgnoreCase)).Tag;
        var language = cultureName.Split('-')[0];
        return Supported.FirstOrDefault(l => l.Tag.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase))?.Tag
            ?? Supported[0].Tag;
    }
}
