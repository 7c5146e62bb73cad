using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Services;

/// <summary>
/// The AI capture adapter: sends the page image through the `ocr-page` Edge
/// Function (brief §8.3, §11) on the user's hosted plan, with their own BYOK key
/// when set (§2). A provider whose key is set is offered, so scanning works the
/// moment a key is added. Resolved by provider, exactly like the other
/// capability adapters.
/// </summary>
public sealed class CloudOcrEngine : IOcrEngine
{
    private readonly ICloudOcrService _cloud;
    private readonly string _providerKey;

    /// <summary>
    /// Each engine keeps one provider's key, so there is one instance per provider.
    /// </summary>
    public CloudOcrEngine(
        OcrProvider provider, string displayName, string providerKey,
        ICloudOcrService cloud)
    {
        Provider = provider;
        DisplayName = displayName;
        _providerKey = providerKey;
        _cloud = cloud;
    }

    public OcrProvider Provider { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Always supported, which is why UnsupportedReason is null.
    /// </summary>
    public bool IsSupported => true;

    public string UnsupportedReason => null;

    /// <summary>Sends the page through the cloud OCR with this engine's provider key.</summary>
    public async Task<OcrResult> RecognizeTextAsync(byte[] pngBytes, CancellationToken ct, string[]? recognitionLanguages = null)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            var result = await _cloud.RecognizeAsync(pngBytes, _providerKey, recognitionLanguages?.FirstOrDefault(),
                listGrid: false, spellingList: false, ct);
            return new OcrResult
            {
                Success = result is not null,
                Text = result?.Text ?? string.Empty,
                Provider = Provider,
                DurationMs = (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new OcrResult
            {
                Success = false,
                Provider = Provider,
                DurationMs = (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                Error = ex.Message,
            };
        }
    }
}
