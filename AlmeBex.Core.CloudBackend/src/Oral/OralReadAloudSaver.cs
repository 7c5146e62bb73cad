using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Reading;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Oral
{
    /// <summary>
    /// Scores a read-aloud against its reference and saves it as a cloud session with its analysis.
    /// </summary>
    public sealed class OralReadAloudSaver
    {
        private ISessionRepository _sessions;
        private readonly IBadgeRepository? _badges;

        /// <param name="badges">When given, each saved reading awards the badges the reader's saved readings now earn.</param>
        public OralReadAloudSaver(ISessionRepository sessions, IBadgeRepository? badges = null)
        {
            _sessions = sessions;
            _badges = badges;
        }

        /// <summary>
        /// Scores one read-aloud against its reference, saves the session, attaches the audio
        /// recording when <paramref name="attachRecording"/> is provided, then saves the analysis.
        /// A recording failure degrades to "score saves without a recording" rather than
        /// blocking the save.
        /// <paramref name="analysisAppVersion"/> is the scorer-specific version; when null the app version is used.
        /// <paramref name="captureKind"/> labels the session (e.g. "echo"); null for a plain reading.
        /// <paramref name="echoUnit"/> is the unit an echo take's pass repeats at; null for other readings.
        /// <paramref name="segments"/> are the take's timed segments; without them the transcript is one untimed segment.
        /// </summary>
        public async Task<OralReadAloudResult> SaveReadAloudAsync(
            string reference,
            string transcript,
            string language,
            Guid userId,
            Guid? bookId,
            string? deviceName,
            string? appVersion,
            DateTimeOffset startedAt,
            CancellationToken ct,
            Func<Guid, CancellationToken, Task>? attachRecording = null,
            string? analysisAppVersion = null,
            string? captureKind = null,
            IReadOnlyList<TranscriptSegment>? segments = null,
            string? echoUnit = null)
        {
            // Scoring runs before any save, so an exception from the calculator leaves nothing
            // stored.
            var (score, alignment) = ReadingScoreCalculator.CalculateAnalyzed(reference, transcript, language);
            // The segments are stored as the report reads them back.
            var transcriptJson = JsonSerializer.Serialize(segments ?? [new TranscriptSegment(transcript, TimeSpan.Zero, TimeSpan.Zero)], AlignmentJson.Options);

            // The first save carries no analysis. Its only job is to obtain the server-minted id
            // that the recording and the analysis are both keyed to.
            var sessionId = await _sessions.StartAsync(
                userId, bookId, SessionMode.ReadAloud, deviceName, appVersion, captureKind: captureKind, echoUnit: echoUnit, startedAt: startedAt, ct: ct);

            // The recording can only attach once the session exists. Any exception it throws is
            // swallowed here.
            try
            {
                if (attachRecording != null)
                    await attachRecording(sessionId, ct);
            }
            catch
            {
                // A recording-upload failure doesn't lose the already-scored read - score saves below regardless.
            }

            // This second save stores the analysis under the minted id and completes the session.
            await _sessions.CompleteAsync(sessionId, new Analysis
                {
                    SessionId = sessionId,
                    OverallScorePct = score.ScorePct,
                    WordsExpected = score.Expected,
                    WordsCorrect = score.Correct,
                    WordsMissed = score.Missed,
                    WordsSubstituted = score.Substituted,
                    WordsInserted = 0,
                    TranscriptJson = transcriptJson,
                    AlignmentJson = JsonSerializer.Serialize(alignment),
                    GeneratedAt = DateTimeOffset.UtcNow,
                    AnalysisAppVersion = analysisAppVersion ?? appVersion,
                    ReferenceScope = "span"
                }, ct);

            if (_badges != null)
                await AwardBadgesAsync(userId, sessionId, ct);

            return new OralReadAloudResult(sessionId, score);
        }

        /// <summary>
        /// Awards what <see cref="BadgeCatalog.EarnedBy"/> finds in the reader's saved readings, tied to this reading.
        /// A failure leaves the saved reading as it is.
        /// </summary>
        private async Task AwardBadgesAsync(Guid userId, Guid sessionId, CancellationToken ct)
        {
            try
            {
                var readings = await _sessions.GetScoresForUserAsync(userId, DateTimeOffset.MinValue, ct: ct);
                // The per-attempt badges are kept with their reading; the others are earned once.
                foreach (var badge in BadgeCatalog.EarnedBy(readings, sessionId))
                    await _badges!.TryAwardAsync(userId, badge, badge is BadgeCatalog.PerfectScore or BadgeCatalog.HighFlyer ? sessionId : null, ct);
            }
            catch
            {
                // Badges are extras: the reading is saved whatever happens here.
            }
        }
    }
}
