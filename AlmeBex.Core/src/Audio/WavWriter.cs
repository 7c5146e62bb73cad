using System.Text;
using AlmeBex.Core.Audio.Pitch;

namespace AlmeBex.Core.Audio;

/// <summary>
/// Encodes a <see cref="PcmAudio"/> to WAV: RIFF WAVE, a 16-byte PCM fmt chunk, one data chunk,
/// 16-bit signed mono. Cross-platform — byte-level little-endian writes; no platform API.
/// Float samples are clamped to ±1.0 before conversion so they can't wrap around into a loud click.
/// Audio <c>null</c> throws; a clip with no samples yields a valid header-only file.
/// </summary>
public static class WavWriter
{
    private const int BitsPerSample = 16;

    private const int PcmFormat = 1;

    public static void Write(PcmAudio audio, Stream output)
    {
        ArgumentNullException.ThrowIfNull(audio);
        ArgumentNullException.ThrowIfNull(output);
        // A null sample array writes the same 44-byte header-only file as an empty one.
        var samples = audio.Samples ?? [];
        // This is 2 bytes per frame: one channel of 16-bit samples.
        int blockAlign = BitsPerSample / 8;
        int dataBytes = samples.Length * blockAlign;
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
        writer.Write("RIFF"u8);
        // The RIFF size excludes its own 8 bytes: "WAVE" (4), the fmt chunk (24) and the data
        // header (8) give 36, plus the data.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)PcmFormat);
        writer.Write((short)1);
        writer.Write(audio.SampleRate);
        writer.Write(audio.SampleRate * blockAlign);
        writer.Write((short)blockAlign);
        writer.Write((short)BitsPerSample);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        foreach (var sample in samples)
        {
            float clamped = Math.Clamp(sample, -1f, 1f);
            // Scaling by 32768 lets -1.0 reach -32768. For example, 0.5 gives 16384, and +1.0
            // gives 32768, which is clamped to 32767 below.
            int value = (int)MathF.Round(clamped * 32768f);
            writer.Write((short)Math.Clamp(value, short.MinValue, short.MaxValue));
        }
    }
}
