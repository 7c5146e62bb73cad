/*
 * Turns photographed handwriting and the expected word list into a per-word assessment. It posts
 * one JSON request to the assess-handwriting Edge Function and maps the reply. AssessAsync
 * base64-encodes each JPEG, sends each word's id, text and pinyin, and awaits the reply. It then
 * logs the timing and replaces missing reply fields with non-null defaults. The private DTO
 * classes only shape the request and the reply, and the class keeps no state beyond its injected
 * client and options.
 */
namespace AlmeBex.Core.CloudBackend.Spelling;

using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Spelling;

// Per-word vision assessment backed by the `assess-handwriting` Edge Function — the one path
// the service-role key cannot take, because it calls Claude on the parent's behalf (the
// parent's BYOK Anthropic key is server-side only, rotatable from the admin console, no desktop
// release needed — same pattern as the generation and enrichment Edge Functions).
//
// Images carry no text; per-word verdicts ride back keyed by the word ids the caller sent.
// The function ships as v1 on purpose — keep the wire shape additive (CONTEXT, "handwriting assessment").
public sealed class EdgeFunctionHandwritingAssessor : IHandwritingAssessor
{
    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;

    /// <summary>
    /// Both dependencies are required, so a null one fails here instead of on the first call.
    /// </summary>
    public EdgeFunctionHandwritingAssessor(EdgeFunctionClient client, CloudBackendOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(options);
        _client = client;
        _options = options;
    }

    /// <summary>
    /// Mirrors the backend options so callers can check it first; AssessAsync does not consult it
    /// itself.
    /// </summary>
    public bool IsConfigured => _options.IsConfigured;

    public async Task<HandwritingAssessment> AssessAsync(
        SpellingMode mode,
        string? language,
        IReadOnlyList<byte[]> jpegImages,
        IReadOnlyList<SpellingWord> words,
        int? expectedRepetitions,
        CancellationToken ct = default,
        bool includeCrops = false)
    {
        // Empty lists are accepted and still sent; only null lists are rejected.
        ArgumentNullException.ThrowIfNull(jpegImages);
        ArgumentNullException.ThrowIfNull(words);

        // The mode is sent as its enum member name. Every image goes inline as base64 with a fixed
        // JPEG media type, so callers must pass JPEG bytes.
        var request = new AssessHandwritingRequest
        {
            Mode = mode.ToString(),
            Language = language,
            Images = [.. jpegImages.Select(static jpeg => new ImageDto
            {
                Data = Convert.ToBase64String(jpeg),
                MediaType = "image/jpeg",
            })],
            Words = [.. words.Select(static w => new WordDto { Id = w.Id, Text = w.WordText, Pinyin = w.Pinyin })],
            ExpectedRepetitions = expectedRepetitions,
            // Ask for per-word crop windows only when the caller wants them.
            IncludeCrops = includeCrops,
        };

        // The elapsed time covers both the POST and reading the reply body.
        var timer = Stopwatch.StartNew();
        using var response = await _client.PostAsync("assess-handwriting", request, ct).ConfigureAwait(false);
        // The body is read with the web JSON defaults, and a literal null body throws instead of
        // yielding an empty assessment.
        var payload = await response.Content.ReadFromJsonAsync<AssessHandwritingResponse>(
                          cancellationToken: ct)
                      .ConfigureAwait(false)
                      ?? throw new InvalidOperationException("assess-handwriting returned no content.");
        timer.Stop();

        // Per-image time uses integer division and is guarded against zero images; for example,
        // 1250ms over 3 images logs 416ms/image.
        Trace.WriteLine(
            $"assess-handwriting: {jpegImages.Count} images × {words.Count} words in {timer.ElapsedMilliseconds}ms "
            + $"({(jpegImages.Count == 0 ? 0 : timer.ElapsedMilliseconds / jpegImages.Count)}ms/image)");

        // A missing result list becomes empty, and results keep the reply's order without being
        // matched to the ids sent. The note text takes the first non-null of penmanship notes,
        // component feedback and suggestion, so penmanship notes win when several arrive. Missing
        // confidence reads as low, and a missing transcription as empty.
        var assessed = (payload.Results ?? [])
            .Select(static r => new WordCorrectness(
                r.WordId,
                r.Found,
                r.IsCorrect,
                r.CorrectnessMark,
                r.PenmanshipNotes ?? r.ComponentFeedback ?? r.Suggestion ?? string.Empty,
                r.Confidence ?? "low",
                r.Transcription ?? string.Empty))
            .ToList();

        // The overall mark stays null when absent; feedback is trimmed and never null.
        return new HandwritingAssessment(
            assessed.AsReadOnly(),
            payload.OverallMark,
            (payload.Feedback ?? string.Empty).Trim());
    }

    private sealed class AssessHandwritingRequest
    {
        public string? Mode { get; set; }

        public string? Language { get; set; }

        public List<ImageDto>? Images { get; set; }

        public List<WordDto>? Words { get; set; }

        public int? ExpectedRepetitions { get; set; }

        public bool IncludeCrops { get; set; }
    }

    private sealed class ImageDto
    {
        public string? Data { get; set; }

        public string? MediaType { get; set; }
    }

    private sealed class WordDto
    {
        public Guid Id { get; set; }

        public string? Text { get; set; }

        public string? Pinyin { get; set; }
    }

    private sealed class AssessHandwritingResponse
    {
        public List<WordResultDto>? Results { get; set; }

        public double? OverallMark { get; set; }

        public string? Feedback { get; set; }
    }

    private sealed class WordResultDto
    {
        public Guid WordId { get; set; }

        /// <summary>
        /// A reply that omits this field deserializes as false, unlike IsCorrect, which stays null.
        /// </summary>
        public bool Found { get; set; }

        public bool? IsCorrect { get; set; }

        public double? CorrectnessMark { get; set; }

        public string? PenmanshipNotes { get; set; }

        public string? ComponentFeedback { get; set; }

        public string? Suggestion { get; set; }

        public string? Confidence { get; set; }

        public string? Transcription { get; set; }

        public CropWindowDto? CropWindow { get; set; }
    }

    private sealed class CropWindowDto
    {
        public int Image { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        public double W { get; set; }

        public double H { get; set; }
    }
}
