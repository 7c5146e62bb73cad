/*
 * Sends scanned JPEG pages to the configured composition function for its transcribe stage and
 * rebuilds the reply as a CompositionTranscription. TranscribeAsync fills the private request
 * DTOs. The shared edge-function client posts them under the function name read from options. The
 * response DTOs are then mapped back, with each missing value replaced by a default.
 */
using System.Net.Http.Json;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>
/// Composition transcriber backed by a Supabase Edge Function, reusing the
/// enrichment transport.
/// </summary>
public sealed class EdgeFunctionCompositionTranscriber : ICompositionTranscriber
{
    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;

    public EdgeFunctionCompositionTranscriber(EdgeFunctionClient client, CloudBackendOptions options)
    {
        _client = client;
        _options = options;
    }

    public bool IsConfigured => _client.IsConfigured;

    public async Task<CompositionTranscription> TranscribeAsync(
        string? language,
        string? title,
        IReadOnlyList<byte[]> jpegPages,
        CancellationToken ct = default)
    {
        // Null and empty pages are dropped before numbering, so PageNumber counts only the kept
        // pages: inputs [a, empty, b] go out as pages 1 and 2, with b as page 2. Each kept page is
        // base64-encoded and sent with a fixed image/jpeg type.
        var request = new AssessCompositionRequest
        {
            Stage = "transcribe",
            Language = language,
            Title = title,
            Pages = [.. jpegPages.Where(b => b is { Length: > 0 }).Select((b, i) => new PageDto
            {
                Data = Convert.ToBase64String(b),
                MediaType = "image/jpeg",
                PageNumber = i + 1,
            })],
        };

        var response = await _client.InvokeAsync<AssessCompositionRequest, AssessCompositionResponse>(
            _options.CompositionFunctionName, request, ct);

        // A reply without a stage is taken as the transcribe stage that was requested.
        var stage = response.Stage ?? "transcribe";
        // Missing values fall back to defaults: no page list gives no pages, and a page without a
        // number gets 0. Null text and confidence become empty, the transcript becomes empty and
        // the unit count 0. OrderUncertain is true only for an explicit true.
        return new CompositionTranscription(
            Pages: [.. (response.Pages ?? [])
                .Select(p => new CompositionPageTranscript(
                    p.PageNumber ?? 0, p.Text ?? "", p.Confidence ?? "", p.Notes))],
            Transcript: response.Transcript ?? "",
            UnitCount: response.UnitCount ?? 0,
            OrderUncertain: response.OrderUncertain == true,
            Notes: response.Notes)
        {
            Stage = stage,
            Language = response.Language,
        };
    }

    private sealed class AssessCompositionRequest
    {
        public string Stage { get; set; } = null!;
        public string? Language { get; set; }
        public string? Title { get; set; }
        public List<PageDto> Pages { get; set; } = [];
    }

    private sealed class PageDto
    {
        public string Data { get; set; } = null!;
        public string MediaType { get; set; } = null!;
        public int PageNumber { get; set; }
    }

    private sealed class AssessCompositionResponse
    {
        public string? Stage { get; set; }
        public string? Language { get; set; }
        public List<PageTranscriptDto>? Pages { get; set; }
        public string? Transcript { get; set; }
        public int? UnitCount { get; set; }
        public bool? OrderUncertain { get; set; }
        public string? Notes { get; set; }
    }

    private sealed class PageTranscriptDto
    {
        public int? PageNumber { get; set; }
        public string? Text { get; set; }
        public string? Confidence { get; set; }
        public string? Notes { get; set; }
    }
}
