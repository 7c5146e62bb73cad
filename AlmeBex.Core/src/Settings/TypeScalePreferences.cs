using System.Text.Json;
using AlmeBex.Core.Ui;

namespace AlmeBex.Core.Settings;

/// <summary>The app-wide text size the user picked, by its <see cref="TypeScaleRegistry"/> id.</summary>
public sealed record TypeScalePreference(string DefinitionId)
{
    public static TypeScalePreference Default { get; } = new(TypeScaleRegistry.DefaultId);
}

/// <summary>The saved <see cref="TypeScalePreference"/>, kept as JSON in the app's config folder.</summary>
public sealed class TypeScalePreferences
{
    public static TypeScalePreferences Instance { get; } = new();

    private static string FilePath => Path.Combine(LocalPaths.Config, "type-scale.json");

    /// <summary>The saved preference; the default when none is saved or the file can't be read.</summary>
    public TypeScalePreference Load()
    {
        try
        {
            return File.Exists(FilePath) && JsonSerializer.Deserialize<TypeScalePreference>(File.ReadAllText(FilePath)) is { } saved
                ? saved
                : TypeScalePreference.Default;
        }
        catch (Exception)
        {
            return TypeScalePreference.Default;
        }
    }
}
