namespace AlmeBex.Core.Audio;

/// <summary>
/// Trims leading and trailing silence from finished recordings.
/// </summary>
public static class RecordingTrimmer
{
  public readonly record struct TrimResult(TrimStatus Status, TimeSpan SourceDuration, TimeSpan ResultDuration)
  {
    /// <summary>
    /// True only for TrimStatus.Ok; UnsupportedFormat and NothingLeft both give false.
    /// </summary>
    public bool Ok => this.Status == TrimStatus.Ok;
  }

  public enum TrimStatus
  {
    Ok,
    UnsupportedFormat,
    NothingLeft,
  }

  /// <summary>The rate the recordings are made at.</summary>
  public const int SampleRate = 16000;
}
