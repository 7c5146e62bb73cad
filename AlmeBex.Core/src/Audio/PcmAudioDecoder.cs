/*
 * Turns an uploaded recording into mono float samples at 16 kHz. DecodeFileAsync reads the whole
 * file, and TryReadWav accepts it directly only when its chunks describe 16-bit PCM at exactly 16
 * kHz. Any other file is sent through an external sox process, which returns raw 16-bit
 * little-endian mono at 16 kHz. Both paths end in ToMono, which averages the channels and scales
 * the samples to the [-1, 1] range. TryDecodePreparedPauseAudioAsync wraps the decode and returns
 * null for clips over two minutes or for read and process failures.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using AlmeBex.Core.Audio.Pitch;

namespace AlmeBex.Core.Audio;

/// <summary>
/// Decodes uploaded recordings into mono 16 kHz <see cref="Pitch.PcmAudio"/> for tone analysis.
/// Cross-platform — no Windows dependency. A 16 kHz 16-bit PCM WAV (the app's own recordings) is read here;
/// any other file is converted by sox.
/// </summary>
public sealed class PcmAudioDecoder : IAudioDecoder
{
    /// <summary>
    /// A WAV is read directly only when its rate equals this value, because ToMono stamps it on
    /// every result without resampling.
    /// </summary>
    private const int TargetRate = 16000;

    /// <summary>Longest oral turn sent whole with its request.</summary>
    private static readonly TimeSpan MaxPreparedPauseAudio = TimeSpan.FromMinutes(2);

    private static readonly int[] SampleRateTable;

    private const int MinSamplerCapacity = 512;

    private sealed class AmplitudeSampler
    {
        private float[] _frame;
        private int _filled;
        public int FrameCount { get; private set; }
        /// <summary>
        /// Counts complete frames of the buffer's size; a capacity under 512 still gets a
        /// 512-sample frame.
        /// </summary>
        public AmplitudeSampler(int capacity) => _frame = new float[Math.Max(512, capacity)];
        public void PushPacket(ReadOnlySpan<short> packet)
        {
            foreach (var s in packet)
            {
                _frame[_filled++] = s;
                if (_filled == _frame.Length)
                {
                    FrameCount++;
                    _filled = 0;
                }
            }
        }
    }

    public async Task<PcmAudio> DecodeFileAsync(string path, CancellationToken ct = default)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct);
        if (TryReadWav(bytes, out var channels, out var pcm16))
            return ToMono(pcm16.Span, channels);
        return ToMono(await SoxAsync(path, ct), 1);
    }

    public async Task<PcmAudio?> TryDecodePreparedPauseAudioAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var audio = await DecodeFileAsync(path, ct);
            // At 16000 Hz the limit is 120 × 16000 = 1,920,000 samples, and one sample more yields
            // null.
            return audio.Samples.Length > MaxPreparedPauseAudio.TotalSeconds * audio.SampleRate ? null : audio;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>The sample bytes of a 16 kHz 16-bit PCM WAV; false for any other file.</summary>
    private static bool TryReadWav(byte[] bytes, out int channels, out ReadOnlyMemory<byte> data)
    {
        channels = 0;
        data = default;
        // Twelve bytes hold the RIFF tag, the overall size and the WAVE tag.
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            return false;
        int format = 0, rate = 0, bits = 0;
        for (var pos = 12; pos + 8 <= bytes.Length;)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 4));
            // The fmt fields sit at fixed offsets from the chunk id: format +8, channels +10, rate
            // +12, bits +22, so 24 bytes must be present.
            if (bytes.AsSpan(pos, 4).SequenceEqual("fmt "u8) && pos + 24 <= bytes.Length)
            {
                format = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(pos + 8));
                channels = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(pos + 10));
                rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 12));
                bits = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(pos + 22));
            }
            else if (bytes.AsSpan(pos, 4).SequenceEqual("data"u8))
            {
                // A data chunk that comes before any fmt chunk leaves format at 0 and is rejected
                // here.
                if (format != 1 || bits != 16 || rate != TargetRate || channels < 1)
                    return false;
                // A recording cut short (or streamed without its length) keeps only the bytes present.
                var length = size <= 0 || pos + 8 + size > bytes.Length ? bytes.Length - pos - 8 : size;
                data = bytes.AsMemory(pos + 8, length);
                return true;
            }
            // A negative size would move pos backwards and could loop forever.
            if (size < 0)
                return false;
            // Chunks are padded to an even length, so a 17-byte chunk advances 8 + 17 + 1 = 26
            // bytes.
            pos += 8 + size + (size & 1);
        }
        return false;
    }

    /// <summary>Any format sox reads, as 16 kHz mono 16-bit samples.</summary>
    private static async Task<byte[]> SoxAsync(string path, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("sox") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The trailing "-" sends the raw output to stdout instead of a file.
        foreach (var a in new[] { path, "-t", "raw", "-e", "signed-integer", "-b", "16", "-L", "-c", "1", "-r", "16000", "-" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        using var output = new MemoryStream();
        // Stderr is drained concurrently so that a full error pipe cannot stall sox while stdout
        // is being copied.
        var err = p.StandardError.ReadToEndAsync(ct);
        await p.StandardOutput.BaseStream.CopyToAsync(output, ct);
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0)
            throw new InvalidDataException($"sox could not read {Path.GetFileName(path)}: {(await err).Trim()}");
        return output.ToArray();
    }

    private static PcmAudio ToMono(ReadOnlySpan<byte> pcm16, int channels)
    {
        // A trailing partial frame is dropped; for example, 10 stereo bytes give 2 frames and
        // leave 2 bytes unused.
        var frames = pcm16.Length / (2 * channels);
        var samples = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0f;
            for (var c = 0; c < channels; c++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(pcm16[((i * channels + c) * 2)..]);
            // Dividing by 32768 maps -32768 to -1.0 and 32767 to about 0.99997.
            samples[i] = sum / channels / 32768f;
        }
        return new PcmAudio { SampleRate = TargetRate, Samples = samples };
    }
}
