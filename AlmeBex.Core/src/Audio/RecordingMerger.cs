using AlmeBex.Core.Audio.Pitch;

namespace AlmeBex.Core.Audio;

/// <summary>
/// Joins ordered uploaded recordings into one mono 16 kHz <see cref="PcmAudio"/> with a silence gap
/// between them. Cross-platform — no Windows dependency.
/// </summary>
public static class RecordingMerger
{
    /// <summary>The sample rate every merged file and decoded part is resampled to.</summary>
    public const int SampleRate = 16000;

    /// <summary>Default silence gap between joined clips.</summary>
    public static readonly TimeSpan DefaultGap = TimeSpan.FromSeconds(0.5);

    /// <summary>Outcome of one merge. <see cref="Status"/> <see cref="MergeStatus.Ok"/> is the only
    /// usable status.</summary>
    public readonly record struct MergeResult(MergeStatus Status, int PartsJoined, int PartsSkipped, TimeSpan Duration)
    {
        /// <summary>
        /// Only MergeStatus.Ok reads true; every other status means there is no merged audio.
        /// </summary>
        public bool Ok => Status == MergeStatus.Ok;
    }

    /// <summary>
    /// Ok is value 0, so a default MergeResult reports Ok even with zero parts and zero duration.
    /// </summary>
    public enum MergeStatus
    {
        /// <summary>At least one part decoded.</summary>
        Ok,
        /// <summary>No part decoded — nothing to merge.</summary>
        NothingDecodable
    }
}
