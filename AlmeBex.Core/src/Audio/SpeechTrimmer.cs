using AlmeBex.Core.Audio.Pitch;

namespace AlmeBex.Core.Audio;

/// <summary>
/// Trims leading speech before recording export alignment.
/// </summary>
public static class SpeechTrimmer
{
  public readonly record struct Result(PcmAudio Audio, double StartSeconds, bool Trimmed, bool DroppedLeadingRun);

  #pragma warning disable SA1516 // Elements should be separated by a blank line
  /// <summary>Analysis frame length.</summary>
  public const int FrameMs = 20;

  /// <summary>Silence always kept around the detected speech.</summary>
  public const int PaddingMs = 120;

  /// <summary>Runs separated by less than this are one utterance's internal gaps.</summary>
  public const int RunMergeGapMs = 200;

  /// <summary>
  /// 150 ms is 7.5 frames of FrameMs, so it ends mid-frame.
  /// </summary>
  public const int LeadInBleedMs = 150;

  /// <summary>Detected speech shorter than this is treated as noise, not an utterance.</summary>
  public const int MinimumSpeechMs = 100;

  /// <summary>
  /// 0.2 s is the same span as RunMergeGapMs, ten 20 ms frames.
  /// </summary>
  private const double CorroborationWindowSeconds = 0.2;
  private const double ContestedSilencingThreshold = 3.0;
  /// <summary>
  /// One quarter of FlatClipSpeechPeak: 0.005 × 4 = 0.02.
  /// </summary>
  private const double SilencePeakFloor = 0.005;

  /// <summary>
  /// Four times SilencePeakFloor, on the same peak scale.
  /// </summary>
  public const double FlatClipSpeechPeak = 0.02;
  #pragma warning restore SA1516 // Elements should be separated by a blank line
}
