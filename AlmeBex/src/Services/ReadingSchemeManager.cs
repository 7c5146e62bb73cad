using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Core.Appearance;

namespace AlmeBex.Services;

/// <summary>
/// Re-points the Brand brush keys at the chosen scheme's colors for one element
/// subtree.
/// </summary>
internal static class ReadingSchemeManager
{
    private const string Marker = nameof(AlmeBexBrand.BrandPaperColor);

    /// <summary>All tiers the manager owns, in the canonical roster order.</summary>
    private static IEnumerable<string> ColorKeys
    {
        // Each key is yielded once per palette. Paper and Night share all five keys, so each
        // appears twice.
        get
        {
            foreach (var palette in Palettes.Values)
            {
                foreach (var key in palette.Keys)
                    yield return key;
            }
        }
    }

    /// <summary>
    /// Scheme ids compare case-insensitively. Brush keys inside a palette use the default ordinal
    /// comparer.
    /// </summary>
    private static readonly
        Dictionary<string, Dictionary<string, Windows.UI.Color>>
        Palettes =
            new(StringComparer.OrdinalIgnoreCase)
            {
                [ReadingSchemes.Paper] = new()
                {
                    [AlmeBexBrand.BrandGroundColor] = Windows.UI.Color.FromArgb(0xFF, 0xF3, 0xEE, 0xE1),
                    [AlmeBexBrand.BrandSurfaceColor] = Windows.UI.Color.FromArgb(0xFF, 0xFA, 0xF7, 0xEF),
                    [AlmeBexBrand.BrandSurfaceEdgeColor] = Windows.UI.Color.FromArgb(0xFF, 0xE9, 0xDC, 0xC1),
                    [AlmeBexBrand.BrandPaperColor] = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFD, 0xF7),
                    [AlmeBexBrand.BrandInkColor] = Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x18),
                },
                [ReadingSchemes.Night] = new()
                {
                    [AlmeBexBrand.BrandGroundColor] = Windows.UI.Color.FromArgb(0xFF, 0x17, 0x17, 0x13),
                    [AlmeBexBrand.BrandSurfaceColor] = Windows.UI.Color.FromArgb(0xFF, 0x1E, 0x1E, 0x1A),
                    [AlmeBexBrand.BrandSurfaceEdgeColor] = Windows.UI.Color.FromArgb(0xFF, 0x3B, 0x3B, 0x34),
                    [AlmeBexBrand.BrandPaperColor] = Windows.UI.Color.FromArgb(0xFF, 0x1B, 0x1B, 0x18),
                    [AlmeBexBrand.BrandInkColor] = Windows.UI.Color.FromArgb(0xFF, 0xF2, 0xEF, 0xE8),
                },
            };

    /// <summary>
    /// Per-scheme originals of every tier, snapshotted once from the app resources.
    /// </summary>
    private static readonly
        Dictionary<string, Dictionary<string, Windows.UI.Color>>
        _defaults
    = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Point <paramref name="root"/>'s subtree at <paramref name="schemeId"/>'s colors;
    /// an unknown scheme leaves the subtree as it is.
    /// </summary>
    public static void Apply(FrameworkElement root, string schemeId)
    {
        // A null or unknown scheme leaves every brush as it is.
        if (schemeId is null || !Palettes.TryGetValue(schemeId, out var palette))
            return;
        // Only keys in the chosen palette are written. Other resources in the dictionary stay
        // unchanged.
        foreach (var (brushKey, colour) in palette)
            SetBrush(root.Resources, brushKey, colour);
    }

    private static void SetBrush(ResourceDictionary dict, string brushKey, Windows.UI.Color colour)
    {
        // An existing SolidColorBrush is recoloured in place, so elements already holding it
        // update. A missing key, or one holding another brush type, gets a new brush.
        if (dict.TryGetValue(brushKey, out var existing) && existing is SolidColorBrush brush)
            brush.Color = colour;
        else
            dict[brushKey] = new SolidColorBrush(colour);
    }
}
