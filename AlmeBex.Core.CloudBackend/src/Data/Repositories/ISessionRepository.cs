using AlmeBex.Core.Analytics;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Sessions are addressed by Guid throughout. StartAsync returns the id that every later call on a
/// session takes.
/// </summary>
public interface ISessionRepository
{
    /// <param name="startedAt">
    /// When the session began reading, when that is known. It matters for sessions advanced
    /// by a device, which can be hours older than the moment of upload, and it is what makes
    /// the FIRST reading the earliest. Omitted, it defaults to now - the historical behaviour.
    /// </param>
    Task<Guid> StartAsync(Guid userId, Guid? bookId, SessionMode mode,
        string? deviceName, string? appVersion,
        Guid? captureId = null, string? captureKind = null, string? echoUnit = null,
        DateTimeOffset? startedAt = null, CancellationToken ct = default);
    /// <summary>
    /// Attaches audio to a session id that already exists. The content type travels beside the
    /// stream because a Stream carries none of its own.
    /// </summary>
    Task AttachRecordingAsync(Guid sessionId, Stream audio, string contentType,
        CancellationToken ct = default);
    /// <summary>
    /// Stores the finished Analysis for the session. GetAnalysisAsync is the matching read.
    /// </summary>
    Task CompleteAsync(Guid sessionId, Analysis analysis, CancellationToken ct = default);
    /// <summary>
    /// Null when no session with this id is found.
    /// </summary>
    Task<ReadingSession?> GetByIdAsync(Guid sessionId, CancellationToken ct = default);
    Task<IReadOnlyList<ReadingSession>> GetForUserAsync(
        Guid userId, DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken ct = default);
    /// <summary>
    /// Takes no family id, so which family's sessions are returned is decided by the implementation
    /// from its own context, not by the caller.
    /// </summary>
    Task<IReadOnlyList<ReadingSession>> GetForFamilyAsync(
        DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken ct = default);

    /// <summary>
    /// Sessions for one reader on one book. The selection is served by one
    /// <c>(user_id, book_id, created_date)</c> index seek instead of scanning every
    /// completed session in the family - see migration M022.
    /// </summary>
    Task<IReadOnlyList<ReadingSession>> GetForUserAndBookAsync(
        Guid userId, Guid bookId, CancellationToken ct = default);
    /// <summary>
    /// Null when the session has no analysis to return.
    /// </summary>
    Task<Analysis?> GetAnalysisAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Moves a reading to another person - the speech-problems review cleaning up
    /// attempts that were recorded under the wrong name.</summary>
    Task ReassignAsync(Guid sessionId, Guid newUserId, CancellationToken ct = default);

    /// <summary>Permanently removes a reading and its recording.</summary>
    Task DeleteAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Trims a completed session's recording to the block-alignment window, in place.
    /// The independence half of the Editor's multi-resolution editing fork: an edit
    /// mints a new session against an <em>independent copy</em> of the source
    /// recording, so the source's text and its alignment never see a time change.
    /// Every precondition that makes a session
    /// editable is re-checked here, the block-index window is widened by
    /// <see cref="PlayableAudioEdit.TrimGuardSegments"/> before computing
    /// <c>trimOffsetSec</c>, and <c>audio_path</c>
    /// plus <c>rich_json.audio</c> flip to the new blob only after the new
    /// bytes reported durable. No clock rebase, no signal rewrite, no
    /// <c>session_score</c> write - on a fresh session there is nothing to rebase
    /// and the score is measured on the aligned blocks, which a delta-zero trim
    /// cannot move past the floor pin. The source's dead blob is
    /// swept in the background and its daily count settled through
    /// <see cref="IAnalysisUsageLimiter"/> - a consumed analysis is not refunded.
    /// Idempotent under retry: a second call against an
    /// already-replaced blob filters empty and the settlement adds 0 because the
    /// origin blob is already marked.
    /// </summary>
    Task ReplaceRecordingAsync(Guid sessionId, string localOpusPath, CancellationToken ct = default);

    /// <summary>
    /// Restores the audio a session launched with - the inverse of
    /// <see cref="ReplaceRecordingAsync"/>. A trim is widened back to the
    /// source words it was launched with, never recorded AM interior: the source
    /// alignment still carries the words an exercise earlier than the trim removed,
    /// so restoring only the audio would make the feedback blame a child for
    /// mispronouncing a word the route was never asked to play. The server splices
    /// the launch signal's slice back in FIRST, so a crash leaves the current audio
    /// until every new upload is durable. The mark table is deliberately untouched:
    /// its words leave the reader-history number with the discarded
    /// playback. The source's earlier trim - already spent, already settled - is
    /// never refunded.
    /// </summary>
    /// <exception cref="CloudBackendException">The session is not a recording
    /// retake - or carries none of the Editor edit provenance
    /// (<c>recordingEdit</c>/<c>editedByRecordingEdit</c>), which proves the
    /// retake's launch boundary is already on <c>rich_json.signal.blocks</c>, or
    /// its source has no saved blocks - or no sealed original to restore.</exception>
    Task RestoreOriginalRecordingAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Whether any completed session is provenance-linked to the given book -
    /// the Library's delete confirmation warns about this before it purges.</summary>
    Task<bool> HasSessionsForBookAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Completed sessions' persisted <see cref="SessionScore"/>s (migration M017),
    /// oldest first - the measures of AlmeBex's own improvement. Kinds
    /// and the age band are never compared in the arithmetic.
    /// </summary>
    Task<IReadOnlyList<SessionScore>> GetScoresForUserAsync(
        Guid userId, DateTimeOffset from, DateTimeOffset? to = null, CancellationToken ct = default);

    /// <summary>
    /// Reading detail for the speech-problems review (migration M028): completed
    /// whole-book readings newest first, each carrying its provenance-book identity
    /// and the page blocks its (already trim-narrowed) analysis actually scored.
    /// PRIVATE display detail - the family dashboard reads <see cref="GetScoresForUserAsync"/>.
    /// </summary>
    Task<IReadOnlyList<ReadingAlignmentSnapshot>> GetAlignmentsForUserAsync(
        Guid userId, DateTimeOffset from, int maxReadings, CancellationToken ct = default);

    /// <summary>
    /// A speech-problems review opened for one reader's reading of one book
    /// (migration M028) - the honest denominator of reports viewed, per the
    /// tablet's and the guardian's own devices.
    /// </summary>
    Task RecordReportViewAsync(Guid readerId, Guid bookId, CancellationToken ct = default);

    // --- Mark edits (the speech-problems review's footswitch loop) ---

    Task<IReadOnlyList<ReadingMarkOverride>> GetMarkOverridesAsync(
        Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Replaces the session's mark overrides and re-projects its stored score from the
    /// mark list it was measured at, labelled partial (canonical default 41) - one
    /// REST call, the single writer. Empty overrides restore the
    /// shipped mark list's own score.
    /// </summary>
    Task SetMarkOverridesAsync(Guid sessionId, IReadOnlyList<MarkOverride> overrides,
        ReadingScoreSummary score, string? reason, CancellationToken ct = default);

    /// <summary>
    /// SaveComprehensionAsync expects items in the evaluator's displayed order. A list read here
    /// and edited must keep that order when passed back, or a confidence lands on the wrong
    /// question.
    /// </summary>
    Task<IReadOnlyList<ComprehensionItem>> GetComprehensionAsync(
        Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Persists an edit to the evaluator's comprehension answers. The
    /// sequence is the evaluator's displayed order, so a stored confidence is never
    /// attributable to the wrong question. A completed session's score is re-projected
    /// from the recomputed per-book percentage: slider confidence does NOT affect
    /// judgment, so a confidence-only save still re-projects (symmetric with marks).
    /// </summary>
    Task SaveComprehensionAsync(
        Guid sessionId, IReadOnlyList<ComprehensionItem> items, CancellationToken ct = default);

    /// <summary>
    /// Writes the session's PREVIOUSLY-CHOSEN analysis back down from
    /// <see cref="GetAnalysisHistoryAsync"/> history, or clears the pin when spinbacks
    /// run out. The rule lives in one
    /// place, <see cref="AnalysisChoiceRules.SpinBack"/>, so the history evaluator
    /// follows the same pointer. The targeted version is PASSED rather
    /// than resolved here, and the write is a compare-and-set
    /// against that same retained version: if the newest retained analysis substituted
    /// between the evaluator resolving and this write landing, the guarded write is a
    /// no-op rather than stranding the evaluator on a version the superseded/stale
    /// exclusion thereby reinstates. A no-longer-completed session (a concurrent
    /// reset to trash) is likewise a no-op. Every write path that moves the pointer
    /// shares that one guard expression, keyed off this latter property.
    /// </summary>
    Task<double?> RestorePreviousAnalysisAsync(Guid sessionId, string? appVersion = null,
        CancellationToken ct = default);

    /// <summary>
    /// "Use the current page's signals": re-scores an edge-fork CHILD against
    /// its OWN retained signal. Unlike
    /// <see cref="RestorePreviousAnalysisAsync"/> it runs no selection rule - a
    /// child has no meaningful older pick to restore - and the guarded write
    /// substitutes ONLY when the page-scoped alignment judges the child the
    /// best candidate, so a torn alignment can never move a score that then
    /// lands for its whole book. Returns the written score, or null when
    /// nothing was written (session vanished, child filtered, or retained).
    /// </summary>
    Task<double?> RestorePageScopedAnalysisAsync(Guid sessionId, string? appVersion = null,
        CancellationToken ct = default);

    /// <summary>
    /// A plain event with no ordering promise in this contract. Handlers get the changed
    /// ReadingSession in RepositoryChangedEventArgs.
    /// </summary>
    event EventHandler<RepositoryChangedEventArgs<ReadingSession>>? Changed;
}
