namespace AlmeBex.Core.Comprehension;

/// <summary>Immutable running score for a comprehension session.</summary>
/// <param name="Total">Fixed number of questions in the session.</param>
/// <param name="Answered">How many have been answered so far; Answered == Total means the session is complete.</param>
/// <param name="Correct">Correct count. Derived clamping: Correct &lt;= Answered &lt;= Total.</param>
public sealed record ComprehensionScore
{
    /// <summary>
    /// ScorePct divides by Total, not Answered: 3 correct of 4 answered in a 10-question quiz gives
    /// 30, not 75.
    /// </summary>
    public required int Total { get; init; }
    public required int Answered { get; init; }
    public required int Correct { get; init; }

    /// <summary>Answered questions labelled wrong (Answered − Correct).</summary>
    public int Wrong => Answered - Correct;

    /// <summary>Unanswered questions remaining (Total − Answered).</summary>
    public int Skipped => Total - Answered;

    /// <summary>True once every question has been answered.</summary>
    public bool IsComplete => Answered >= Total && Total > 0;

    /// <summary>Percentage of the whole quiz answered correctly. 0 when Total is 0.</summary>
    public double ScorePct => Total == 0 ? 0.0 : (double)Correct / Total * 100.0;

    /// <summary>
    /// Shared zero-question score. Because Total is 0, IsComplete is false and ScorePct is 0.
    /// </summary>
    public static ComprehensionScore Empty { get; } = new() { Total = 0, Answered = 0, Correct = 0 };
}
