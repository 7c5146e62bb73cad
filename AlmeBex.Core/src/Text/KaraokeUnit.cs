namespace AlmeBex.Core.Text;

/// <summary>One timed unit for a line of karaoke highlighting.
/// <paramref name="IsHighlightable"/> is <see langword="false"/> for characters the highlight advances past
/// without a pause. Pure data; the estimator below holds the behaviour.</summary>
public sealed record KaraokeUnit(string Text, bool IsHighlightable, double Weight, int SourceOffset, int SourceLength, bool EndsLine = false, bool IsLineBreak = false);

/// <summary>Estimates per-unit highlight timing for a line of lyrics: the end time of each highlightable
/// unit and the total duration of the line.</summary>
public sealed class KaraokeTimingEstimator
{
    private const double OverrideDurationMs = 800d;
    /// <summary>
    /// One entry per highlightable unit, in line order, holding that unit's end time in
    /// milliseconds; HighlightableCount is its length.
    /// </summary>
    private readonly List<double> highlightIndexEndMs;
    private readonly double totalDurationMs;

    /// <summary>
    /// Instances are made only inside this class. The list is kept as passed, not copied, so its
    /// builder must not change it afterwards.
    /// </summary>
    private KaraokeTimingEstimator(List<double> highlightIndexEndMs, double totalDurationMs)
    {
        this.highlightIndexEndMs = highlightIndexEndMs;
        this.totalDurationMs = totalDurationMs;
    }

    public double TotalDurationMs => this.totalDurationMs;

    public int HighlightableCount => this.highlightIndexEndMs.Count;

    /// <summary>The start offset of each user-perceived character (grapheme cluster) in the text.</summary>
    public static int[] GraphemeClusterBounds(string text) =>
        System.Globalization.StringInfo.ParseCombiningCharacters(text);

    /// <summary>
    /// Evenly paced timing, one highlightable unit per cluster: a syllable's time for each character
    /// of Chinese, Japanese or Korean, a letter's time otherwise, both divided by the speech rate.
    /// A line with no cluster lasts <see cref="OverrideDurationMs"/>.
    /// </summary>
    public static KaraokeTimingEstimator Create(string language, double speedRate, int[] clusterBounds)
    {
        var syllabic = language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
        var unitMs = (syllabic ? 300d : 80d) / (speedRate > 0 ? speedRate : 1d);
        var ends = new List<double>(clusterBounds.Length);
        for (var i = 1; i <= clusterBounds.Length; i++)
            ends.Add(i * unitMs);
        return new KaraokeTimingEstimator(ends, ends.Count == 0 ? OverrideDurationMs : ends[^1]);
    }
}
