/*
 * Sends an image to the "zen-ocr" edge function through the shared EdgeFunctionClient and turns
 * its JSON reply into an OCR result. The text-only overload calls the full overload with no
 * provider or language and both list flags off. It then reduces the result to plain text. The full
 * overload base64-encodes the bytes, fills in defaults for blank options, posts the request and
 * maps the deserialized reply.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using AlmeBex.Core.CloudBackend.Configuration;

namespace AlmeBex.Core.CloudBackend.Enrichment;

public sealed class EdgeFunctionOcrService : ICloudOcrService
{
    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;

    public EdgeFunctionOcrService(EdgeFunctionClient client, CloudBackendOptions options)
    {
        _client = client;
        _options = options;
    }

    public bool IsConfigured => _client.IsConfigured;

    public async Task<string?> RecognizeAsync(byte[] imageBytes, CancellationToken ct)
    {
        var result = await RecognizeAsync(imageBytes, provider: null, language: null,
            listGrid: false, spellingList: false, ct);
        // Both a null reply and blank text become null, so callers test only for null; for
        // example, text of "  " yields null.
        return string.IsNullOrWhiteSpace(result?.Text) ? null : result!.Text;
    }

    public async Task<OcrRecognitionResult?> RecognizeAsync(
        byte[] pngBytes,
        string? provider,
        string? language,
        bool listGrid,
        bool spellingList,
        CancellationToken ct)
    {
        // A blank or whitespace-only provider or language falls back to "imagetotext" or "eng",
        // and MediaType is always sent as image/png.
        var json = await _client.PostJsonAsync(
            "zen-ocr",
            new OcrRequest
            {
                Provider = string.IsNullOrWhiteSpace(provider) ? "imagetotext" : provider,
                ImageBase64 = Convert.ToBase64String(pngBytes),
                MediaType = "image/png",
                Language = string.IsNullOrWhiteSpace(language) ? "eng" : language,
                ListGrid = listGrid,
                SpellingList = spellingList
            },
            ct);

        // A reply that deserializes to null gives null rather than an empty result; otherwise a
        // missing Text becomes an empty string and missing Warnings an empty list, while
        // PrintedPinyin may stay null.
        var resp = await _client.DeserializeAsync<OcrResponse>(json, ct);
        if (resp is null) return null;
        return new OcrRecognitionResult
        {
            Text = resp.Text ?? string.Empty,
            PrintedPinyin = resp.PrintedPinyin,
            Warnings = resp.Warnings ?? new List<string>()
        };
    }

    /// <summary>
    /// This is the request body for zen-ocr; CoverCode is not set here, so it is sent as false.
    /// </summary>
    private sealed class OcrRequest
    {
        public string Provider { get; set; } = "imagetotext";
        public string ImageBase64 { get; set; } = string.Empty;
        public string MediaType { get; set; } = "image/png";
        public string Language { get; set; } = "eng";
        public bool ListGrid { get; set; }
        public bool SpellingList { get; set; }
        public bool CoverCode { get; set; }
    }

    private sealed class OcrResponse
    {
        public string? Text { get; set; }
        public List<string>? Warnings { get; set; }
        public string? PrintedPinyin { get; set; }
    }
}
