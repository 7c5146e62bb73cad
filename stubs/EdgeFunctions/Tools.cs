// Local stand-in for the product's edge functions: the speech and OCR work of transcribe-audio, tts-proxy, zen-ocr, assess-handwriting and the composition/worksheet readers, done by sox, pocketsphinx, espeak-ng and tesseract.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EdgeFunctions;

public static partial class Tools
{
    /// <summary>Runs a tool with the given arguments (no shell), feeds stdin, returns stdout; throws on a non-zero exit.</summary>
    public static async Task<byte[]> RunAsync(string file, IEnumerable<string> args, byte[]? stdin = null)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(stdout);
        var err = p.StandardError.ReadToEndAsync();
        if (stdin is not null) await p.StandardInput.BaseStream.WriteAsync(stdin);
        p.StandardInput.Close();
        await Task.WhenAll(copy, err);
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new IOException($"{file} exited {p.ExitCode}: {err.Result.Trim()}");
        return stdout.ToArray();
    }

    /// <summary>Speech to text: sox makes 16 kHz mono 16-bit WAV, pocketsphinx (en-us model) reads it with word times.</summary>
    public static async Task<(string Text, List<(string Word, double Start, double End)> Words)> TranscribeAsync(byte[] audio, string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? "");
        var dir = Directory.CreateTempSubdirectory("edge-asr-").FullName;
        try
        {
            var input = Path.Combine(dir, "in" + (ext.Length > 1 ? ext : ".wav"));
            var wav = Path.Combine(dir, "16k.wav");
            await File.WriteAllBytesAsync(input, audio);
            await RunAsync("sox", [input, "-r", "16000", "-c", "1", "-b", "16", wav]);
            var output = System.Text.Encoding.UTF8.GetString(
                await RunAsync("pocketsphinx_continuous", ["-infile", wav, "-time", "yes", "-logfn", "/dev/null"]));
            var words = new List<(string, double, double)>();
            foreach (Match m in WordTime().Matches(output))
            {
                var w = m.Groups[1].Value;
                if (w.StartsWith('<') || w.StartsWith('[')) continue;
                words.Add((AltPronunciation().Replace(w, ""),
                    double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
            }
            return (string.Join(' ', words.Select(w => w.Item1)), words);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>Text to speech: espeak-ng's WAV (written to a file, so the header carries the length), Mandarin voice for Chinese text.</summary>
    public static async Task<byte[]> SpeakAsync(string text)
    {
        var wav = Path.GetTempFileName();
        try
        {
            await RunAsync("espeak-ng", ["-w", wav, "-v", Text.HasHan(text) ? "cmn" : "en", text]);
            return await File.ReadAllBytesAsync(wav);
        }
        finally { File.Delete(wav); }
    }

    /// <summary>OCR of one image (PNG/JPEG bytes) by tesseract; Chinese languages read with chi_sim, the rest with eng.</summary>
    public static async Task<string> OcrAsync(byte[] image, string? language)
    {
        var lang = language is not null && Regex.IsMatch(language, "^(zh|chi|cmn)", RegexOptions.IgnoreCase) ? "chi_sim" : "eng";
        var text = System.Text.Encoding.UTF8.GetString(await RunAsync("tesseract", ["stdin", "stdout", "-l", lang], image));
        return text.Replace("\f", "").Trim();
    }

    [GeneratedRegex(@"^(\S+) (\d+\.\d+) (\d+\.\d+) (\d+\.\d+)$", RegexOptions.Multiline)]
    private static partial Regex WordTime();

    [GeneratedRegex(@"\(\d+\)$")]
    private static partial Regex AltPronunciation();
}
