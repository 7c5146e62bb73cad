using Microsoft.UI.Xaml;
using AlmeBex.Core.Settings;

namespace AlmeBex.Core.Ui;

/// <summary>Resolves a text-size choice to its multiplier and scales the theme's font sizes by it.</summary>
public static class TypeScalePolicy
{
    public static TypeScaleResolution Resolve(TypeScalePreference preference, bool isDark) =>
        Resolve(TypeScaleRegistry.Resolve(preference.DefinitionId), isDark);

    /// <summary>
    /// The definition's multiplier, the same in the light and dark themes. It is taken from the
    /// registry, not read from a saved marker, so the marker facts are all false.
    /// </summary>
    public static TypeScaleResolution Resolve(TypeScaleDefinition definition, bool isDark) =>
        new(definition.Multiplier, FromMarker: false, MarkerUnrecognised: false, MarkerClamped: false);

    public static double Scale(double size, double multiplier) => size * multiplier;

    /// <summary>The font size under <paramref name="key"/>; null when the key is absent or holds no size.</summary>
    public static double? ReadKeyedDefault(ResourceDictionary resources, string key) =>
        resources.TryGetValue(key, out var value) && value is double size ? size : null;

    public static void SetFontSizeDefault(ResourceDictionary resources, string key, double size) =>
        resources[key] = size;

    /// <summary>Scales the size of each setter <paramref name="isScalable"/> accepts.</summary>
    public static void ApplyToStyleSetters(SetterBaseCollection setters, double multiplier, Func<Setter, bool> isScalable)
    {
        foreach (var setter in setters.OfType<Setter>())
        {
            if (isScalable(setter) && setter.Value is double size)
                setter.Value = Scale(size, multiplier);
        }
    }
}
