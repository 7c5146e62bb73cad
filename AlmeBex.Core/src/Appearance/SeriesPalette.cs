namespace AlmeBex.Core.Appearance;

/// <summary>Distinct hues for chart series — the curated eight, then an infinite low-key golden-angle cycle (design.md §3.10).</summary>
public static class SeriesPalette
{
    private static readonly string[] s_curated =
    [
        "#b45136", // cinnabar
        "#1e5e82", // blue
        "#6f8a52", // sage
        "#98751f", // ochre
        "#7b5a9a", // plum
        "#4f6f7d", // slate
        "#a35f7c", // rose
        "#66705f", // moss
    ];

    /// <summary>
    /// Stepping hues by this angle in degrees never repeats a hue and keeps consecutive series far
    /// apart.
    /// </summary>
    private const double s_goldenAngle = 137.50776405003785;
    private const double s_hueAnchor = 78;

    /// <summary>Oklch lightness rungs the generator cycles, dark enough to read on the paper surface.</summary>
    private static readonly (double L, double C)[] s_tones =
    [
        (0.55, 0.17),
        (0.62, 0.15),
        (0.48, 0.17),
        (0.68, 0.13),
    ];

    private const double s_ringStart = 0.5;
    private const double s_chromaStep = 0.06;

    /// <summary>
    /// Follows the array, so adding a curated hue updates this count.
    /// </summary>
    public static int CuratedCount => s_curated.Length;
}
