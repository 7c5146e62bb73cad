namespace AlmeBex.Core.Text;

/// <summary>One remembered guess for a reading: which item was tried, whether the guess was good, and when.</summary>
public sealed record PinyinAttempt(string ItemText, bool Good, DateTimeOffset AttemptedAt)
{
    /// <summary>
    /// A graded guess: good at full credit, or when the answer came out (<paramref name="HeadOut"/>) with at
    /// least half credit.
    /// </summary>
    public PinyinAttempt(string ItemText, double Accuracy, bool HeadOut, DateTimeOffset AttemptedAt)
        : this(ItemText, Accuracy >= 1 || HeadOut && Accuracy >= 0.5, AttemptedAt)
    {
    }
}
