namespace AlmeBex.Services;

/// <summary>The OCR engines a user can pick; the persisted choice is the source of truth.</summary>
public enum OcrProvider
{
    /// <summary>The device's own engine (Apple Vision on Apple platforms).</summary>
    Apple,
    /// <summary>The hosted engine behind the OCR Edge Function.</summary>
    CloudVni,
}

/// <summary>One picker row for an OCR engine.</summary>
public sealed record OcrEngineOption(OcrProvider Provider, string DisplayName, bool IsSupported, string? UnsupportedReason);

/// <summary>What one recognition run produced.</summary>
public sealed class OcrResult
{
    public bool Success { get; init; }
    public string Text { get; init; } = "";
    public double? Confidence { get; init; }
    public OcrProvider Provider { get; init; }
    public long DurationMs { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// One OCR engine, as the <see cref="IOcrRouter"/> offers and runs it. Check
/// <see cref="IsSupported"/> before trusting a result.
/// </summary>
public interface IOcrEngine
{
    OcrProvider Provider { get; }
    string DisplayName { get; }
    bool IsSupported { get; }
    string? UnsupportedReason { get; }

    Task<OcrResult> RecognizeTextAsync(byte[] pngBytes, CancellationToken ct, string[]? recognitionLanguages = null);
}

/// <summary>On-device text recognition of page images.</summary>
public interface IOcrService
{
    bool IsSupported { get; }
    string? UnsupportedReason { get; }

    Task<IReadOnlyList<string>> GetSupportedLanguagesAsync();

    Task<OcrResult> RecognizeTextAsync(byte[] pngBytes, CancellationToken ct, string[]? recognitionLanguages = null);
}
