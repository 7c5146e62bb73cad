/*
 * Declares an asynchronous assessment of JPEG page images against a spelling word list in a given
 * SpellingMode and language, plus an IsConfigured flag.
 */
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Spelling;

namespace AlmeBex.Core.CloudBackend.Spelling;

public interface IHandwritingAssessor
{
    bool IsConfigured { get; }

    Task<HandwritingAssessment> AssessAsync(
        SpellingMode mode,
        string language,
        IReadOnlyList<byte[]> jpegImages,
        IReadOnlyList<SpellingWord> words,
        int? expectedRepetitions,
        CancellationToken ct = default,
        bool includeCrops = false);
}
