namespace AlmeBex.Core.Audio.Pitch;

/// <summary>
/// Decoded mono float PCM, samples in [-1, 1].
/// Cross-platform — pure data carrier; no platform dependency.
/// </summary>
public sealed class PcmAudio
{
    /// <summary>Sample rate in Hz.</summary>
    public int SampleRate { get; init; }

    /// <summary>Mono float samples in [-1, 1]. Defaults to empty.</summary>
    public float[] Samples { get; init; } = [];
}
