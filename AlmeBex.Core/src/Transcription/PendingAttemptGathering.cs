namespace AlmeBex.Core.Transcription;

public static class PendingAttemptGathering
{
    /// <summary>The share of a page's sentences heard clearly that counts the page as read.</summary>
    public const double PageCompletionFraction = 0.8;
}
