namespace AlmeBex.Core.Audio;

/// <summary>
/// Transcribes a growing recording by sweeping a sliding window over it.
/// </summary>
public static class WindowedTranscriber
{
  public sealed record Options
  {
    /// <summary>
    /// With defaults, stride is 15 s − 10 s MinProgress = 5 s.
    /// </summary>
    public TimeSpan MaxWindow { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Minimum tail the remainder may still hold for another window to be worth cutting.
    /// </summary>
    public TimeSpan MinTail { get; init; } = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Minimum stem progress one window must make over the previous one (stride = window − progress).
    /// </summary>
    public TimeSpan MinProgress { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Default 35 s is more than two default windows, 2 × 15 s = 30 s.
    /// </summary>
    public TimeSpan MinDurationToWindow { get; init; } = TimeSpan.FromSeconds(35);
  }
}
