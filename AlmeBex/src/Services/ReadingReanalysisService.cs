using Microsoft.Extensions.Logging;
using System.Text.Json;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Reading;

namespace AlmeBex.Services;

/// <summary>
/// Re-grades one saved reading in place: transcribe the stored audio through the cloud
/// ASR, realign it to the reference, and rewrite mark families without new
/// recordings. Persona context rereads its audio relative to one chapter rather
/// than the whole book, so it inherits this unchanged. ASR failure leaves the stored
/// reading untouched (the caller leaves the notice visible); a successful rerun
/// keeps the notice until the caller's next successful capture.
/// </summary>
public sealed class ReadingReanalysisService : IReadingReanalysisService
{
    private IAsrService _asr;
    private ISessionRepository _sessions;
    private ILogger<ReadingReanalysisService> _logger;

    /// <summary>
    /// Dependencies are stored as given, with no null checks.
    /// </summary>
    public ReadingReanalysisService(
        IAsrService asr, ISessionRepository sessions, ILogger<ReadingReanalysisService> logger)
    {
        _asr = asr;
        _sessions = sessions;
        _logger = logger;
    }

    public async Task<Analysis?> ReanalyseAsync(Guid sessionId, string audioPath, string reference, string language, CancellationToken ct = default)
    {
        var transcript = await _asr.TranscribeAsync(audioPath, language, ct);
        if (string.IsNullOrWhiteSpace(transcript.Text))
        {
            _logger.LogWarning("Reanalysis of {SessionId} heard nothing; the stored reading stays.", sessionId);
            return null;
        }
        var (score, alignment) = ReadingScoreCalculator.CalculateAnalyzed(reference, transcript.Text, language);
        var analysis = new Analysis
        {
            SessionId = sessionId,
            OverallScorePct = score.ScorePct,
            WordsExpected = score.Expected,
            WordsCorrect = score.Correct,
            WordsMissed = score.Missed,
            WordsSubstituted = score.Substituted,
            WordsInserted = score.Inserted,
            TranscriptJson = JsonSerializer.Serialize(transcript.Segments ?? [new TranscriptSegment(transcript.Text, TimeSpan.Zero, TimeSpan.Zero)], AlignmentJson.Options),
            AlignmentJson = JsonSerializer.Serialize(alignment, AlignmentJson.Options),
            GeneratedAt = DateTimeOffset.UtcNow,
        };
        await _sessions.CompleteAsync(sessionId, analysis, ct);
        return analysis;
    }
}
