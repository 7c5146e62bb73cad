using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Application;

public interface IBookService
{
    /// <summary>
    /// The file name is passed separately because a Stream carries none. The returned Guid is the
    /// book id that PublishAsync later takes.
    /// </summary>
    Task<Guid> ImportFromPdfAsync(Stream pdfStream, string fileName, CancellationToken ct = default);
    /// <summary>
    /// Pages arrive as separate streams, one per image, in list order.
    /// </summary>
    Task<Guid> ImportFromCameraAsync(IReadOnlyList<Stream> pageImages, CancellationToken ct = default);

    /// <summary>
    /// Publishes a draft book: enrichment runs against the draft's already-uploaded
    /// cover and uncorrected text, overrides are applied over whatever search found,
    /// and the draft is committed as a shelf entry. One action from the preview.
    /// </summary>
    Task PublishAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Re-runs enrichment over an existing entry for a manual title/author correction, and
    /// CONFIRMS the title it ends up resolving. <see cref="EnrichStageResult.CanonicalTitleApplied"/>
    /// is true only when that resolution is a NEW canonical title that differs from the book's
    /// current one - it must never claim to have set a title the source corrections already won.
    /// </summary>
    /// <returns>The enrichment result, so the caller can confirm the enrichment field actually
    /// moved rather than assume an overrides-only write changed it.</returns>
    Task<EnrichmentResult> ReEnrichAsync(Guid bookId, EnrichmentOverrides overrides,
        CancellationToken ct = default);
}
