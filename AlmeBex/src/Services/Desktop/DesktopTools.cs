using System.Diagnostics;

namespace AlmeBex.Services.Desktop;

/// <summary>The command-line tools (espeak-ng, sox, tesseract, aplay) the desktop services run.</summary>
internal static class DesktopTools
{
    /// <summary>Runs <paramref name="file"/> (no shell), feeds stdin, returns stdout; a non-zero exit throws.</summary>
    public static async Task<byte[]> RunAsync(string file, IEnumerable<string> args, byte[]? stdin = null, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        using var kill = ct.Register(() => { try { p.Kill(true); } catch (InvalidOperationException) { } });
        var stdout = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(stdout);
        var err = p.StandardError.ReadToEndAsync();
        if (stdin is not null) await p.StandardInput.BaseStream.WriteAsync(stdin);
        p.StandardInput.Close();
        await Task.WhenAll(copy, err);
        await p.WaitForExitAsync();
        ct.ThrowIfCancellationRequested();
        if (p.ExitCode != 0) throw new IOException($"{file} exited {p.ExitCode}: {err.Result.Trim()}");
        return stdout.ToArray();
    }

    /// <summary>True when <paramref name="file"/> is on the PATH.</summary>
    public static bool Has(string file) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, file)));

    /// <summary>True when ALSA has a playback device.</summary>
    public static bool HasSoundOutput =>
        Directory.Exists("/dev/snd") && Directory.EnumerateFiles("/dev/snd", "pcmC*p").Any() && Has("aplay");
}

/// <summary>A PCM WAV file: its format and where its samples are.</summary>
internal sealed record WavFile(int Channels, int SampleRate, int BitsPerSample, byte[] Data)
{
    public int BlockAlign => Channels * BitsPerSample / 8;

    public double DurationSeconds => Data.Length / (double)(SampleRate * BlockAlign);

    public static WavFile Parse(byte[] bytes)
    {
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8))
            throw new InvalidDataException("Not a WAV file.");
        int channels = 0, rate = 0, bits = 0;
        for (var pos = 12; pos + 8 <= bytes.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
            var size = BitConverter.ToInt32(bytes, pos + 4);
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(bytes, pos + 10);
                rate = BitConverter.ToInt32(bytes, pos + 12);
                bits = BitConverter.ToInt16(bytes, pos + 22);
            }
            else if (id == "data")
            {
                // A stream written without its length (espeak-ng to stdout) carries 0 or -1 here.
                var length = size <= 0 || pos + 8 + size > bytes.Length ? bytes.Length - pos - 8 : size;
                return new WavFile(channels, rate, bits, bytes.AsSpan(pos + 8, length).ToArray());
            }
            pos += 8 + size + (size & 1);
        }
        throw new InvalidDataException("The WAV file has no data.");
    }

    /// <summary>Reads a WAV file; another format is first converted by sox.</summary>
    public static async Task<WavFile> LoadAsync(string path, CancellationToken ct = default)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct);
        return bytes.AsSpan().StartsWith("RIFF"u8)
            ? Parse(bytes)
            : Parse(await DesktopTools.RunAsync("sox", [path, "-t", "wav", "-"], ct: ct));
    }

    /// <summary>The 44-byte header of a PCM WAV holding <paramref name="dataLength"/> bytes.</summary>
    public static byte[] Header(int channels, int rate, int bits, int dataLength)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + dataLength); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write("data"u8); w.Write(dataLength);
        w.Flush();
        return ms.ToArray();
    }
}
