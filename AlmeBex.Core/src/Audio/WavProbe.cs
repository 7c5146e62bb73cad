using System.Diagnostics.CodeAnalysis;

namespace AlmeBex.Core.Audio;

/// <summary>A single WAV file's physical facts, gathered without decoding any samples.</summary>
/// <param name="IsWav">A recognisable RIFF/WAVE header.</param>
/// <param name="IsTruncated">The data chunk's declared size exceeds the bytes actually present.</param>
/// <param name="SampleBytes">Bytes of sample area actually present in the file.</param>
/// <param name="Duration">Duration derived from <paramref name="SampleBytes"/>.</param>
public readonly record struct WavProbeResult(
    bool IsWav,
    bool IsTruncated,
    long SampleBytes,
    TimeSpan Duration);

public static class WavProbe
{
    /// <summary>Duration below which a WAV is treated as unusable.</summary>
    public static readonly TimeSpan MinimumUsableDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The RIFF header is "RIFF", a 32-bit size and "WAVE".
    /// </summary>
    private const int RiffHeaderBytes = 12;
    /// <summary>
    /// Each chunk is preceded by a four-character id and a 32-bit little-endian size.
    /// </summary>
    private const int ChunkHeaderBytes = 8;

}
