/*
 * Reads a photographed school test by posting every page, base64-encoded, in one request to the
 * assess-handwriting Edge Function, optionally with a numbered question list. The reply is then
 * mapped into a SchoolTestReading. ReadAsync builds the request, times the round trip, logs which
 * kind of read it was, and replaces missing reply fields with defaults. Per-word readings come
 * back sorted by ordinal and are flagged for parent review when their confidence is low, medium or
 * missing.
 */
namespace AlmeBex.Core.CloudBackend.Spelling;

using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

// School-test reading through the `assess-handwriting` Edge Function — the one path the
// service-role key cannot take, because it calls Claude on the parent's behalf.
//
// With a question list the function reads each numbered answer off the pages; without one it
// reads only the printed score. All pages go out in a single request and the reply comes back
// in the same breath as the upload.
public sealed class EdgeFunctionSchoolTestReader : ISchoolTestReader
{
    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;

    public EdgeFunctionSchoolTestReader(EdgeFunctionClient client, CloudBackendOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(options);
        _client = client;
        _options = options;
    }

    public bool IsConfigured => _options.IsConfigured;

    public async Task<SchoolTestReading> ReadAsync(
        string? language,
        IReadOnlyList<byte[]> jpegImages,
        IReadOnlyList<SpellingWord>? words,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(jpegImages);
        // At least one page is required; an empty list throws ArgumentOutOfRangeException before
        // any request is made.
        ArgumentOutOfRangeException.ThrowIfZero(jpegImages.Count, nameof(jpegImages));

        // Ordinals are 1-based list positions, so words [cat, dog] become questions 1 and 2. A
        // null or empty list yields null, which the trace reports as a total-score read.
        var questions = words is { Count: > 0 }
            ? words.Select(static (w, i) => new WordDto { Ordinal = i + 1, Text = w.WordText }).ToList()
            : null;

        // Unlike the handwriting request, this shape carries no mode, word id or pinyin, only the
        // language, the pages and the numbered question text.
        var request = new ReadSchoolTestRequest
        {
            Language = language,
            Images = [.. jpegImages.Select(static jpeg => new ImageDto
            {
                Data = Convert.ToBase64String(jpeg),
                MediaType = "image/jpeg",
            })],
            Words = questions,
        };

        // Timing covers the POST and reading the reply, and a literal null body throws.
        var timer = Stopwatch.StartNew();
        using var response = await _client.PostAsync("assess-handwriting", request, ct).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<ReadSchoolTestResponse>(
                          cancellationToken: ct)
                      .ConfigureAwait(false)
                      ?? throw new InvalidOperationException("assess-handwriting returned no content.");

        timer.Stop();
        Trace.WriteLine(
            $"assess-handwriting (school test): {jpegImages.Count} images, "
            + $"{(questions is null ? "total-score" : "per-word")} read in {timer.ElapsedMilliseconds}ms");

        // A missing score confidence reads as none. Each word with missing confidence reads as low
        // and needs parent review, as do low and medium; high or any other string does not. The
        // stable sort orders words by ordinal whatever order the reply used, and keeps reply order
        // among duplicate ordinals.
        return new SchoolTestReading(
            payload.MarksAwarded,
            payload.MarksTotal,
            payload.ScoreConfidence ?? "none",
            (payload.Words ?? [])
                .Select(static w => new SchoolTestWordReading(
                    w.Ordinal,
                    w.IsCorrect,
                    w.Transcription ?? string.Empty,
                    w.Confidence ?? "low",
                    NeedsParentReview: w.Confidence is "low" or "medium" or null))
                .OrderBy(static w => w.Ordinal)
                .ToList()
                .AsReadOnly(),
            (payload.Notes ?? string.Empty).Trim());
    }

    private sealed class ReadSchoolTestRequest
    {
        public string? Language { get; set; }

        public List<ImageDto>? Images { get; set; }

        public List<WordDto>? Words { get; set; }
    }

    private sealed class ImageDto
    {
        public string? Data { get; set; }

        public string? MediaType { get; set; }
    }

    private sealed class WordDto
    {
        public int Ordinal { get; set; }

        public string? Text { get; set; }
    }

    private sealed class ReadSchoolTestResponse
    {
        public decimal? MarksAwarded { get; set; }

        public decimal? MarksTotal { get; set; }

        public string? ScoreConfidence { get; set; }

        public List<WordReadingDto>? Words { get; set; }

        public string? Notes { get; set; }
    }

    private sealed class WordReadingDto
    {
        public int Ordinal { get; set; }

        public bool? IsCorrect { get; set; }

        public string? Transcription { get; set; }

        public string? Confidence { get; set; }
    }
}
