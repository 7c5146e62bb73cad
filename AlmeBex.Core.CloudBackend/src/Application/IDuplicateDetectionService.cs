/*
 * Declares a duplicate check that takes two page images and extracted text, plus separate hash
 * helpers for an image and for text.
 */
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Core.CloudBackend.Application;

public interface IDuplicateDetectionService
{
    Task<DuplicateCheckResult> CheckAsync(
        Stream firstPageImage, Stream secondPageImage, string extractedText,
        CancellationToken ct = default);

    string ComputePHash(Stream imageStream);
    string ComputeContentHash(string concatenatedPagesText);
}
