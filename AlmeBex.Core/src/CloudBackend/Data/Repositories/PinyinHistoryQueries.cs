using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Oral;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>The reads the pinyin mastery model and the spelling reanalysis make, over the repositories' own queries.</summary>
public static class PinyinHistoryQueries
{
    /// <summary>The caller's game results of one game (<see cref="WellKnownGames"/>), newest first.</summary>
    public static async Task<IReadOnlyList<GameResult>> GetByGameAsync(this IGameResultRepository results, string game,
        CancellationToken ct = default) =>
        (await results.QueryAsync(null, null, ct))
            .Where(r => r.GameSlug == game)
            .OrderByDescending(r => r.PlayedAt)
            .ToList();

    /// <summary>The caller's word-list tests over lists of one kind (<see cref="WellKnownLists"/>), newest first.</summary>
    public static async Task<IReadOnlyList<WordListTest>> GetByListAsync(this IWordListTestRepository tests, string list,
        CancellationToken ct = default) =>
        (await tests.GetHistoryAsync(null, null, ct))
            .Where(t => list != WellKnownLists.Chinese
                        || t.Attempts?.Any(a => a.Word.Any(Text.TokenizationProfile.Hanzi.IsToken)) == true)
            .OrderByDescending(t => t.TakenAt)
            .ToList();

    /// <summary>The caller's spelling sessions, newest first.</summary>
    public static async Task<IReadOnlyList<SpellingSession>> GetRecentAsync(this ISpellingSessionRepository sessions,
        CancellationToken ct = default) =>
        (await sessions.QueryAsync(null, null, ct))
            .OrderByDescending(s => s.StartedAt)
            .ToList();

    /// <summary>
    /// Stores a reanalysis verdict on the session's submission of <paramref name="wordText"/>: whether the
    /// transcript heard the word and where the speech sits in the recording. The submission row has no columns
    /// for the stroke and pitch details, so those stay with the caller's log. Does nothing when the session has
    /// no submission of that word.
    /// </summary>
    public static async Task WriteHardeningVerdictAsync(this ISpellingSessionRepository sessions,
        Guid sessionId, string wordText, string language, TranscriptResult? transcript,
        string classifierVersion, string? unavailableDetail, string? stage, int strokeReferenceVersion,
        IReadOnlyList<int>? dominantHitsById, string? dominantShape,
        PitchContourVerdict pitchVerdict, string pitchStage, bool pitchInconclusive,
        string? sessionSignature, string sessionSignatureSource,
        CancellationToken ct = default)
    {
        var submission = (await sessions.GetSubmissionsAsync(sessionId, ct))
            .FirstOrDefault(s => string.Equals(s.WordText.Trim(), wordText, StringComparison.Ordinal));
        if (submission is null)
            return;
        if (transcript is null)
            return;
        var heard = Compact(transcript.Text).Contains(Compact(wordText), StringComparison.OrdinalIgnoreCase);
        var segments = transcript.Segments ?? [];
        int? start = segments.Count > 0 ? (int)segments.Min(s => s.Start).TotalMilliseconds : submission.SpeechStartMs;
        int? end = segments.Count > 0 ? (int)segments.Max(s => s.End).TotalMilliseconds : submission.SpeechEndMs;
        await sessions.UpdateSubmissionReanalysisAsync(submission.Id, heard, submission.CorrectnessMark,
            submission.DurationMs, start, end, ct);
    }

    private static string Compact(string? text) =>
        new((text ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray());
}
