using AlmeBex.Core.Appearance;

namespace AlmeBex.Core.Ui;

/// <summary>One app-wide text size: its id (what a preference stores) and its multiplier.</summary>
public sealed record TypeScaleDefinition(string Id, double Multiplier);

/// <summary>
/// The app-wide text sizes: the platform default, one step smaller and two larger, each step the
/// reading scale's <see cref="ReadingTypeScales.StepFactor"/>.
/// </summary>
public static class TypeScaleRegistry
{
    public const string DefaultId = "default";

    public static IReadOnlyList<TypeScaleDefinition> All { get; } =
    [
        new("smaller", TypeScale.PlatformDefault / ReadingTypeScales.StepFactor),
        new(DefaultId, TypeScale.PlatformDefault),
        new("larger", TypeScale.PlatformDefault * ReadingTypeScales.StepFactor),
        new("largest", TypeScale.PlatformDefault * ReadingTypeScales.StepFactor * ReadingTypeScales.StepFactor),
    ];

    public static TypeScaleDefinition Default => All[1];

    /// <summary>The definition with <paramref name="id"/>; the default for a missing or unknown id.</summary>
    public static TypeScaleDefinition Resolve(string? id) => All.FirstOrDefault(d => d.Id == id) ?? Default;
}
