namespace AlmeBex.Core.Oral;

/// <summary>
/// The video upload policy. Size, length and text limits live here
/// so they can be enforced before the object reaches storage.
/// </summary>
public static class OralVideoPolicy
{
    /// <summary>
    /// Uploads go to this bucket. The limits below work out to 52,428,800 bytes per file and a
    /// reported duration of at most 182,000 ms, which is 180 seconds plus 2 seconds of tolerance.
    /// </summary>
    public const string Bucket = "oral-videos";

    /// <summary>Max size per file: 50 MB.</summary>
    public const long MaxBytes = 50L * 1048576;

    /// <summary>Max clip length.</summary>
    public const int MaxSeconds = 180;

    /// <summary>The recorder may stop its safety timer a little early.</summary>
    public const int LengthToleranceMs = 2000;

    /// <summary>
    /// The longest accepted reported duration: the clip limit plus the tolerance.
    /// </summary>
    public const int MaxDurationMs = (MaxSeconds * 1000) + LengthToleranceMs;

    /// <summary>Max title length.</summary>
    public const int MaxTitleChars = 120;

    /// <summary>Minimum description length.</summary>
    public const int MinDescriptionChars = 20;

    /// <summary>Maximum description length.</summary>
    public const int MaxDescriptionChars = 1200;

    /// <summary>Accepted video containers.</summary>
    public static readonly IReadOnlyList<string> Extensions = ["mp4", "webm", "mov"];
}
