/*
 * Enriches a book by posting its id and any per-step overrides to the "zen-enrich" edge function
 * through the injected client, then deserializing the reply. The reply's typed fields are
 * flattened into a dictionary keyed by fixed snake_case names and returned with the success flag,
 * confidence, source and review flag. Each call posts first and then deserializes that same reply.
 * Metadata derivation makes no remote call: it runs synchronously and is returned as an
 * already-completed task.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Core.CloudBackend.Enrichment;

public sealed class EnrichmentService : IEnrichmentService
{
    /// <summary>
    /// The only state the service holds; every call goes through this one client.
    /// </summary>
    private readonly EdgeFunctionClient _client;

    public EnrichmentService(EdgeFunctionClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Never returns null. An unparseable reply becomes a result with Success false, zero
    /// confidence, an empty Source and no fields.
    /// </summary>
    public Task<DerivedBookMetadata> DeriveMetadataAsync(MetadataHints hints, CancellationToken ct) =>
        Task.FromResult(MetadataDerivation.Derive(hints));

    public async Task<EnrichmentResult> EnrichAsync(Guid bookId, EnrichmentOverrides? overrides, CancellationToken ct)
    {
        // Null overrides send a null Overrides object rather than one full of nulls; otherwise
        // each override member is copied one-to-one.
        var json = await _client.PostJsonAsync("zen-enrich", new EnrichRequest
        {
            BookId = bookId.ToString(),
            Overrides = overrides is null ? null : new EnrichRequestOverrides
            {
                UsePdfMetadata = overrides.UsePdfMetadata,
                UseIsbnLookup = overrides.UseIsbnLookup,
                UseCoverOcr = overrides.UseCoverOcr,
                UseLlm = overrides.UseLlm,
                LlmProvider = overrides.LlmProvider
            }
        }, ct);

        // A null deserialization result falls back to Success false with an empty Fields object,
        // so every Put below adds nothing; Confidence stays 0 and Source null.
        var resp = await _client.DeserializeAsync<EnrichResponse>(json, ct)
                   ?? new EnrichResponse { Success = false, Fields = new EnrichFields() };

        // Keys are fixed snake_case strings, not the property names. A field the reply leaves out
        // is absent from the dictionary, not stored as null.
        var fields = new Dictionary<string, object?>();
        // A parsed reply may still carry null Fields, leaving the dictionary empty.
        if (resp.Fields is { } f)
        {
            Put(fields, "title", f.Title);
            Put(fields, "author", f.Author);
            Put(fields, "summary", f.Summary);
            Put(fields, "isbn", f.Isbn);
            Put(fields, "eisbn", f.Eisbn);
            Put(fields, "publisher", f.Publisher);
            Put(fields, "publisher_location", f.PublisherLocation);
            Put(fields, "publication_date", f.PublicationDate);
            Put(fields, "edition", f.Edition);
            Put(fields, "subject_headings_bisac", f.SubjectHeadingsBisac);
            Put(fields, "subject_tags", f.SubjectTags);
            Put(fields, "reading_grade", f.ReadingGrade);
            Put(fields, "hsk_band", f.HskBand);
            Put(fields, "complexity", f.Complexity);
            Put(fields, "language", f.Language);
        }

        // A null Source becomes an empty string, so callers never see null there.
        return new EnrichmentResult(
            Success: resp.Success,
            Confidence: resp.Confidence,
            Source: resp.Source ?? string.Empty,
            Fields: fields,
            NeedsReview: resp.NeedsReview);
    }

    /// <summary>
    /// Drops null and whitespace-only strings. Arrays and numbers are kept as given, so an empty
    /// array or a reading grade of 0 still appears.
    /// </summary>
    private static void Put(Dictionary<string, object?> dict, string key, object? value)
    {
        if (value is null) return;
        // For example, a Title of "   " is skipped, while a ReadingGrade of 0 is stored as a boxed
        // int.
        if (value is string s && string.IsNullOrWhiteSpace(s)) return;
        // Indexer assignment would overwrite a repeated key, but each key is written once per
        // call.
        dict[key] = value;
    }

    private sealed class EnrichRequest
    {
        public string BookId { get; set; } = string.Empty;
        public EnrichRequestOverrides? Overrides { get; set; }
    }

    /// <summary>
    /// Mirrors EnrichmentOverrides member for member, so a null member still means no override for
    /// that step.
    /// </summary>
    private sealed class EnrichRequestOverrides
    {
        public bool? UsePdfMetadata { get; set; }
        public bool? UseIsbnLookup { get; set; }
        public bool? UseCoverOcr { get; set; }
        public bool? UseLlm { get; set; }
        public string? LlmProvider { get; set; }
    }

    private sealed class EnrichResponse
    {
        public bool Success { get; set; }
        public double Confidence { get; set; }
        public string? Source { get; set; }
        public bool NeedsReview { get; set; }
        public EnrichFields? Fields { get; set; }
    }

    private sealed class EnrichFields
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Summary { get; set; }
        public string? Isbn { get; set; }
        public string? Eisbn { get; set; }
        public string? Publisher { get; set; }
        public string? PublisherLocation { get; set; }
        public string? PublicationDate { get; set; }
        public string? Edition { get; set; }
        /// <summary>
        /// Array values are stored in the dictionary as string[] instances, not as joined strings.
        /// </summary>
        public string[]? SubjectHeadingsBisac { get; set; }
        public string[]? SubjectTags { get; set; }
        /// <summary>
        /// Nullable, so a missing grade is dropped by Put, while a stated 0 is kept.
        /// </summary>
        public int? ReadingGrade { get; set; }
        public string? HskBand { get; set; }
        public string? Complexity { get; set; }
        public string? Language { get; set; }
    }
}
