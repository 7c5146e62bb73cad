// On-device text recognition on the desktop: tesseract (Debian tesseract-ocr with its eng and
// chi_sim data) reads the page image. It is also the device engine the OCR router offers.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services.Desktop;

public sealed partial class TesseractOcrService(ILogger<TesseractOcrService> logger) : IOcrService, IOcrEngine
{
    public OcrProvider Provider => OcrProvider.Apple;

    public string DisplayName => "Tesseract";

    public bool IsSupported { get; } = DesktopTools.Has("tesseract");

    public string? UnsupportedReason => IsSupported ? null : "tesseract is not installed.";

    /// <summary>The installed tesseract languages, as language tags where one is known.</summary>
    public async Task<IReadOnlyList<string>> GetSupportedLanguagesAsync()
    {
        var list = Encoding.UTF8.GetString(await DesktopTools.RunAsync("tesseract", ["--list-langs"]));
        return list.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Where(code => code != "osd")
            .Select(code => code switch { "eng" => "en", "chi_sim" => "zh-Hans", "chi_tra" => "zh-Hant", _ => code })
            .ToList();
    }

    public async Task<OcrResult> RecognizeTextAsync(byte[] pngBytes, CancellationToken ct, string[]? recognitionLanguages = null)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var languages = TesseractLanguages(recognitionLanguages);
            var lines = await ReadAsync(pngBytes, ["-l", languages], ct);
            // Page layout analysis can find no text in a lone short line (Chinese especially); then read it as one block.
            if (lines.Length == 0) lines = await ReadAsync(pngBytes, ["-l", languages, "--psm", "6"], ct);
            return new OcrResult { Success = true, Text = string.Join("\n", lines), Provider = Provider, DurationMs = sw.ElapsedMilliseconds };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "tesseract failed");
            return new OcrResult { Success = false, Provider = Provider, DurationMs = sw.ElapsedMilliseconds, Error = $"OCR failed: {ex.Message}" };
        }
    }

    private static async Task<string[]> ReadAsync(byte[] image, string[] options, CancellationToken ct) =>
        Encoding.UTF8.GetString(await DesktopTools.RunAsync("tesseract", ["stdin", "stdout", .. options], image, ct))
            .Replace("\f", "").Split('\n')
            .Select(line => SpaceBetweenHan().Replace(line.Trim(), ""))
            .Where(line => line.Length > 0).ToArray();

    /// <summary>Chinese reads with chi_sim, English with eng; with no language given, both.</summary>
    private static string TesseractLanguages(string[]? languages)
    {
        var codes = (languages ?? [])
            .Select(l => l.StartsWith("zh", StringComparison.OrdinalIgnoreCase) || l.StartsWith("cmn", StringComparison.OrdinalIgnoreCase) ? "chi_sim"
                : l.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "eng" : null)
            .OfType<string>().Distinct().ToList();
        return codes.Count > 0 ? string.Join('+', codes) : "chi_sim+eng";
    }

    /// <summary>tesseract puts a space between Chinese characters; printed Chinese has none.</summary>
    [GeneratedRegex(@"(?<=\p{IsCJKUnifiedIdeographs}) +(?=\p{IsCJKUnifiedIdeographs})")]
    private static partial Regex SpaceBetweenHan();
}
