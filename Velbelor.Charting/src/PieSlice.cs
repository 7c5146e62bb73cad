namespace Velbelor.Charting;

public readonly record struct PieSlice(
    string Label,
    double Value,
    PlotColor? Color = null);

/// <summary>The slices of a <see cref="PieSpec"/>, in the order given, with counts of the values left out.</summary>
public sealed record PieSlices(
    IReadOnlyList<PieSlice> Slices,
    int NonFinite  = 0,
    int Negative   = 0,
    int Zero       = 0,
    int Grouped    = 0)
{
    /// <summary>
    /// The sum of the four counts, e.g. NonFinite 1 and Zero 2 give 3.
    /// </summary>
    public int Excluded
        => NonFinite + Negative + Zero + Grouped;
}
