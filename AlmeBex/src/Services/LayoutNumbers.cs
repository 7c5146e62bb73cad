namespace AlmeBex.Services;

/// <summary>Comparisons of layout sizes in effective pixels.</summary>
internal static class LayoutNumbers
{
    /// <summary>
    /// Within half a pixel, so sub-pixel rounding in layout does not count as a difference.
    /// </summary>
    public static bool CloseTo(this double value, double other) => Math.Abs(value - other) < 0.5;
}
