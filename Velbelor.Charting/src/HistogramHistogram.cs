/*
 * Histogram bins, each with bounds and a count, plus a tally of excluded values.
 */
namespace Velbelor.Charting;

public readonly record struct HistogramBin(
    double Lower,
    double Upper,
    int Count)
{
    /// <summary>
    /// The midpoint of the bounds, but never below Lower; for example, Lower 0 and Upper 10 give 5.
    /// </summary>
    public double Centre
        => Math.Max(this.Lower + (Upper - Lower)/2, Lower);
}
public sealed record HistogramBins(
    IReadOnlyList<HistogramBin> Bins,
    int Excluded);
