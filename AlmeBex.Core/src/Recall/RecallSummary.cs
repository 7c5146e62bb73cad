// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallSummary.cs

using AlmeBex.Core.Recording;

namespace AlmeBex.Core.Recall;

/// <summary>What closing a run shows the learner.</summary>
public sealed record RecallSummary(
    int Asked,
    int Correct,
    IReadOnlyList<RecallOutcome> Missed)
{
    /// <summary>Whole percent, 0..100, rounded; null when nothing was asked.</summary>
    public int? ScorePct => Asked == 0 ? null : (int)Math.Round(Correct * 100.0 / Asked);
}
