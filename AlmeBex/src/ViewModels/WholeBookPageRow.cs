namespace AlmeBex.ViewModels;

/// <summary>One page's row in the whole-book overview: its label, score, status and optional detail.</summary>
public sealed class WholeBookPageRow
{
    public string PageLabel { get; init; } = null!;
    /// <summary>
    /// ScorePct defaults to 0, so this is what separates an unscored page from one that scored
    /// zero.
    /// </summary>
    public bool HasScore { get; init; }
    public double ScorePct { get; init; }
    public string ScoreText { get; init; } = null!;
    public string StatusText { get; init; } = null!;
    public string DetailText { get; init; } = null!;
    public bool HasDetail => !string.IsNullOrEmpty(DetailText);
}
