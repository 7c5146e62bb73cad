/*
 * Loads the saved type-scale preference and theme and resolves the scale definition. It then
 * scales a fixed set of framework font-size resources and text-style setters in the given
 * dictionary by that definition's multiplier. Resolution and Multiplier keep the last applied
 * values for other code to read.
 */
using Microsoft.UI.Xaml;
using AlmeBex.Core.Settings;
using AlmeBex.Core.Ui;

namespace AlmeBex.Services;

/// <summary>Applies the persisted type scale to the theme ResourceDictionary.</summary>
internal static class AppTypeScale
{
    private static TypeScaleResolution? _resolved;

    public static double Multiplier { get; private set; } = 1d;

    public static TypeScaleResolution Resolution
    {
        // Resolved lazily and cached in _resolved; a later Apply overwrites it.
        get
        {
            // Before Apply has run, fall back to the default resolution.
            if (_resolved is null)
                _resolved = TypeScalePolicy.Resolve(TypeScalePreference.Default, AppTheme.IsDark("Default"));
            return _resolved.Value;
        }
    }

    /// <summary>
    /// Framework resource keys whose font sizes follow the app's type scale.
    /// </summary>
    private static readonly string[] FrameworkFontSizeKeys =
    [
        "TextControlThemeFontSize",
        "ControlContentThemeFontSize",
        "PickerFlyoutPresenterThemeFontSize",
        "FlyoutPresenterThemeFontSize",
        "DatePickerLabelThemeFontSize",
        "TimePickerLabelThemeFontSize",
        "ToggleSwitchHeaderThemeFontSize",
        "ToggleSwitchOnContentThemeFontSize",
        "ToggleSwitchOffContentThemeFontSize",
        "SliderHeaderThemeFontSize",
    ];

    private static readonly string[] FrameworkTextStyleKeys =
    [
        "TappedFlyoutRichTextBlockStyle",
    ];

    public static void Apply(ResourceDictionary resources)
    {
        var preference = TypeScalePreferences.Instance.Load();
        var isDark = AppTheme.IsDark(AppThemePreferences.Instance.Load());
        var definition = TypeScaleRegistry.Resolve(preference.DefinitionId);

        _resolved = TypeScalePolicy.Resolve(definition, isDark);
        Multiplier = definition.Multiplier;
        ApplyFrameworkText(resources, Multiplier);
    }

    private static void ApplyFrameworkText(ResourceDictionary resources, double multiplier)
    {
        foreach (var key in FrameworkFontSizeKeys)
        {
            // Keys with no keyed default in the dictionary are left as they are.
            if (TypeScalePolicy.ReadKeyedDefault(resources, key) is not { } baseValue)
                continue;

            TypeScalePolicy.SetFontSizeDefault(resources, key, TypeScalePolicy.Scale(baseValue, multiplier));
        }

        foreach (var key in FrameworkTextStyleKeys)
        {
            // Only Style values are changed, and within them only the setters that
            // IsScalableTextSetter accepts.
            if (resources.TryGetValue(key, out var value) && value is Style style)
                TypeScalePolicy.ApplyToStyleSetters(style.Setters, multiplier,
                    FrameworkTextStyleSetterPolicy.IsScalableTextSetter);
        }
    }
}
