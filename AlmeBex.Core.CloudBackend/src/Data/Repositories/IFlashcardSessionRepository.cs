using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-child flashcard-game session recordings (deploy/migrations/079).
/// Holds one row per (bookId, userId, flashcardsPlayed) tuple — completion
/// updates the same row via upsert on (user_id, book_id).
/// Caller context: callers capture elapsed timing on the UI thread (per the
/// JavaThread caller contract on <c>Thread.CurrentThread</c>) and assign the
/// resulting FlashcardSession on the same thread before handing off to a
/// background task that awaits <see cref="RecordAsync"/>.
/// </summary>
public interface IFlashcardSessionRepository
{
    /// <summary>
    /// Upserts a flashcard session row for the current user/book. The
    /// repository resolves user_id/family_id from the auth client, so
    /// callers don't have to thread the caller id through.
    /// <param name="durationMs">Wall-clock time spent on the cards from when the
    /// deck loads to when the player lands back on the game-over screen,
    /// including any time the child left for the explanation lesson — NOT
    /// study time (that's <paramref name="activeMs"/>). Null on hard exit.</param>
    /// <param name="activeMs">Engaged, non-idle time on the session timeline
    /// (see CloudActiveMs). Null on rows written before the active-time column
    /// shipped (migration 087).</param>
    /// </summary>
    /// <param name="spokenTotal">Spoken-answer mode only: how many cards were
    /// judged aloud. Null for visual-mode sessions.</param>
    /// <param name="spokenCorrect">Spoken-answer mode only: how many cards were
    /// answered correctly, by voice or by self-rating.</param>
    /// <param name="accuracyPct">Spoken-answer mode only: 0–1 fraction of the
    /// spoken cards that were judged correct. &gt; 100% is meaningful here
    /// (sight-readings + compounding retries) — see migration 104.</param>
    /// <param name="recordingBlobPath">Spoken-answer mode only: blob path of
    /// the recording clip uploaded via <see cref="UploadRecordingAsync"/>
    /// before this call. Lands in the migration 105
    /// <c>recording_blob_path</c> column; null on rows where no clip was
    /// uploaded (or where the upload failed and the caller saved the rest
    /// of the session anyway).</param>
    /// <returns>The id of the inserted/updated row on success, null when the
    /// caller isn't signed in or the write fails. RecordFlashcards callers
    /// can ignore the id; AnswerSpoken passes it on to the Library's awards
    /// grid so a tap on the just-finished cell can open SessionDetailsDialog
    /// without a second round-trip.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid?> RecordAsync(
        Guid bookId,
        int cardsTotal,
        int cardsSeen,
        bool completed,
        int? durationMs,
        int? sectionIndex = null,
        int? activeMs = null,
        string appVersion = null,
        string detailsJson = null,
        string recordingBlobPath = null,
        int? spokenTotal = null,
        int? spokenCorrect = null,
        double? accuracyPct = null,
        CancellationToken ct = default);

    /// <summary>
    /// Uploads a spoken-answer-mode recording clip to the
    /// <c>flashcard-recordings</c> Storage bucket and returns the
    /// object's path (relative to the bucket) for stamping onto the
    /// matching <c>flashcard_sessions.recording_blob_path</c> row via
    /// <see cref="RecordAsync"/>. Server-side RLS pins writes to the
    /// caller's family folder.
    ///
    /// <para>Callers should treat upload failure as non-fatal: the
    /// session row is still useful for streak / volume KPIs, they
    /// just lose the audio artifact for the awards-grid details
    /// dialog. Pass null on <see cref="RecordAsync"/>'s
    /// recordingBlobPath when the upload fails.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<string?> UploadRecordingAsync(Stream audio,
        string fileName,
        string contentType,
        CancellationToken ct = default);

    /// <summary>
    /// Both filters are nullable; null for userId or bookId leaves that dimension unfiltered.
    /// Server-side RLS still applies. RecordAsync upserts on (user_id, book_id), so a completion
    /// replaces the earlier in-progress row instead of adding a second one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FlashcardSession>> QueryAsync(Guid? userId, Guid? bookId,
        CancellationToken ct = default);

    /// <summary>
    /// Hard-deletes a flashcard session row. Audit-flagged caller in app code.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid sessionId, CancellationToken ct = default);
}
