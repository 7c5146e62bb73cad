namespace AlmeBex.Core.CloudBackend.Spelling;


using AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Reads photographed school tests. Answer ordinals are 1-based positions in the word list passed
/// in, and without a list only the printed score is read.
/// </summary>
public interface ISchoolTestReader
{
    /// <summary>
    /// In the Edge Function reader this returns CloudBackendOptions.IsConfigured.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Reads a graded test paper (or test books, when no question list is given). Not a
    /// grader — no mark scheme goes in, the reply is what was written plus any official marks
    /// printed on the page; CONTEXT "School test" is the grading contract. <paramref name="language"/>
    /// is a BCP-47 hint, otherwise English. Throws on transport/service errors.
    /// </summary>
    Task<SchoolTestReading> ReadAsync(
        string? language,
        IReadOnlyList<byte[]> jpegImages,
        IReadOnlyList<SpellingWord>? words,
        CancellationToken ct);
}

/// <summary>One written-down mark response as read off the page — the transcription is always present even when IsCorrect is null (spelled wrong vs left blank isn't distinguishable for whole words).</summary>
public sealed record SchoolTestWordReading(int Ordinal, bool? IsCorrect, string Transcription, string Confidence, bool NeedsParentReview);

/// <summary>A school test reading: per-word answers (per-word spelling) and/or a printed score (either spelling mode).</summary>
public sealed record SchoolTestReading(decimal? MarksAwarded, decimal? MarksTotal, string ScoreConfidence, IReadOnlyList<SchoolTestWordReading> Words, string Notes)
{
    /// <summary>A reading with no score and no words.</summary>
    public static readonly SchoolTestReading Empty = new(null, null, "none", [], string.Empty);
}
