/*
 * Declares an asynchronous read of JPEG test pages against a word list in one language, plus
 * IsConfigured.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Spelling;

public interface ISchoolTestReader
{
    bool IsConfigured { get; }

    Task<SchoolTestReading> ReadAsync(
        string language,
        IReadOnlyList<byte[]> jpegImages,
        IReadOnlyList<SpellingWord> words,
        CancellationToken ct = default);
}
