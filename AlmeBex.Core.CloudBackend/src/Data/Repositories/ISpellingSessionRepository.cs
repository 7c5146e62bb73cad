using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Spelling marking sessions + audited submissions (schema v18), the seam
    /// the section work-pane marking UI (later hop) runs against. RLS scopes
    /// both tables to the family: the parent (and the kid on the same account)
    /// sees their family's sessions, submissions still on a retained session
    /// (v31), and the calling user's own manual (reader-less) sessions —
    /// admins see none; a granted teacher sees the family's sessions (v33, no
    /// submissions under the v31 purge-policy swap). Sessions are
    /// header/totals-only; per-word detail JSON lives on the submission — the
    /// audited, immutable unit. Every method marshals to the main thread — call
    /// only from the UI thread. A repository is cheap —
    /// <see cref="CloudBackendServices.Get{TRepo}"/> builds a fresh one from the
    /// client's current (authenticated) state.
    /// </summary>
    public interface ISpellingSessionRepository
    {
        /// <summary>Start a marking session for the calling user and reader
        /// (header only; totals/marks later). Needs an authenticated session —
        /// RLS pins user_id to auth UID.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<Models.SpellingSession> StartSessionAsync(
            System.Guid bookId, int? sectionIndex, Core.Spelling.SpellingMode mode,
            CancellationToken ct = default);

        /// <summary>Finish a session: overall mark + word counts (the
        /// denormalised stats). Mark semantics are session-specific — the
        /// analytics aggregate must be discriminated by mode. Also flags
        /// this session's pages for wider retention when the UI can't
        /// reconstruct one of them from words (v20). When
        /// <paramref name="analysisAppVersion"/> is given it's stamped on
        /// the session's submissions too — treated as part
        /// of the same write, not a second round trip.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task CompleteSessionAsync(System.Guid sessionId, double? overallMark,
            int wordsTotal, int wordsCorrect, bool needsPhoto = false,
            string? analysisAppVersion = null,
            CancellationToken ct = default);

        /// <summary>ALL / anonymous sessions awaiting a photo — the transient
        /// full scans (needs_photo, is_manual or anonymous, photo not yet
        /// linked) — their submissions' paths are protected from the v31 purge
        /// while unlinked. RLS scopes the read to the calling account;
        /// main thread only (marshals to it internally). Best-effort:
        /// empty on error (logged), NEVER throws — the sweep runs on a
        /// clean MainWindow launch and must not strand the app on throw.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSession>> GetSessionsNeedingPhotoAsync(
            System.Guid userId, CancellationToken ct = default);

        /// <summary>
        /// Every family-readable session awaiting a photo — the
        /// needs_photo/anonymous full scans (needs_photo, is_manual or
        /// anonymous, photo not yet linked) a teacher/admin can't see via
        /// the own-account read above. PRESERVE flags only are selected
        /// (the sweep drops anything else client-side) — the sweep must
        /// never rm a blob another account still reads. v33 grant-gated
        /// for the caller's account: teacher sessions are
        /// invisible under family-only RLS. Main thread only.
        /// Best-effort: empty on error.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSession>> GetFamilySessionsNeedingPhotoAsync(
            CancellationToken ct = default);

        /// <summary>Upload a reanalysed full-scan photo to the
        /// READER's folder; returns the blob path. Same auth
        /// requirement as the general upload. Main thread only
        /// (marshals to it internally).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> UploadSubmissionPhotoForReaderAsync(System.Guid sessionId, System.Guid readerAuthUserId, byte[] jpeg,
            CancellationToken ct = default);

        /// <summary>Record the session's sheet paths (ordered) + flag it for
        /// wider retention in one UPDATE — the spellingdrafts flow records
        /// WHICH paging layout it saved so a later assembly need
        /// doesn't re-run the full text-inclusive trace just to re-pick
        /// photos. Main thread only; best-effort: never throws (logged) —
        /// a failure leaves sheets unrecorded, the foreground's
        /// per-submission fallback covers.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetSheetPathsAsync(System.Guid sessionId, IReadOnlyList<string> paths,
            CancellationToken ct = default);

        /// <summary>The session's ordered sheet paths (null when never
        /// recorded). Main thread only; best-effort — never throws.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<string>> GetSheetPathsAsync(System.Guid sessionId,
            CancellationToken ct = default);

        /// <summary>Append one page to the session's ordered sheet list
        /// (reclaim pass, {Get → append → Set} read-modify-write — safe
        /// against the client's single coordination queue;
        /// never one SQL per scan). Seeds submission-0's path when the
        /// list is null (the ListSheets/RetakeTo adoption pattern).
        /// Returns the new 0-based index. Main thread only.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<int> AddSheetAsync(System.Guid sessionId, string blobPath,
            CancellationToken ct = default);

        /// <summary>Record one audited submission (one correct/incorrect
        /// pronunciation of a word — the immutable unit). Plain INSERT under
        /// RLS (the kid on the same account may write). Needs an authenticated
        /// session — RLS pins user_id to auth UID. UI thread.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<Models.SpellingSubmission> AddSubmissionAsync(Models.SpellingSubmission draft,
            CancellationToken ct = default);

        /// <summary>Replace the mutable segment of each word row in place, order
        /// preserved, and restamp the session for the final mark (schema v26,
        /// SpellingSessionCompletion.pg_sql() zone) EXCEPT when the recorded
        /// analysis currency (embedded <c>appVersion</c>) is CURRENT: "Re-check
        /// all" under current logic recomputes the same mark, so the
        /// column stays the original analysis moment's value.
        /// Returns the fresh
        /// <c>reanalysed_session_at</c> value the new RPC returns — an
        /// absent/null response value is surfaced as a
        /// <see cref="SpellingSaveRevokedException"/> (unassigned book,
        /// v33). UI thread.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<int> ReanalyseSessionAsync(
            System.Guid sessionId, IReadOnlyList<SpellingReanalysedWord> results,
            double? overallMark, int? wordsCorrect, string appVersion,
            CancellationToken ct = default);

        /// <summary>Set a submission's manual override + review marker in place
        /// (schema v23) — never touches the immutable analysis. Null
        /// <paramref name="parentOverrideMark"/> clears it. Plain UPDATE under
        /// RLS; UI thread.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task UpdateSubmissionReviewAsync(System.Guid submissionId, double? parentOverrideMark,
            bool needsParentReview, CancellationToken ct = default);

        /// <summary>
        /// Restamp a session's denormalised totals in place (schema v24) after
        /// a photo detect recomputes its marks — the session row otherwise
        /// keeps its stale pre-detect totals (they're only written on finalise
        /// @mark). Plain UPDATE under RLS; UI thread. Best-effort caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task UpdateSessionTotalsAsync(System.Guid sessionId, double? overallMark,
            int wordsCorrect, CancellationToken ct = default);

        /// <summary>Re-activate the most recent prior analysis for a
        /// session's submissions — the "restore previous marking" action.
        /// Null when there is no prior marking (the button is then
        /// disabled — fail safely, no rm).
        /// <paramref name="appVersion"/> is the build restoring the
        /// overwritten logic text; the server records the outgoing
        /// current's embedded code when left null. UI thread.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<SpellingSessionTotals?> RestorePreviousMarkingAsync(
            System.Guid sessionId, string? appVersion = null,
            CancellationToken ct = default);

        /// <summary>
        /// Whether the session has a prior (non-current) marking-history
        /// record to restore — null when the check failed (UI: enabled).
        /// UI thread. Read-only: any caller may ask.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<bool?> HasMarkingHistoryAsync(System.Guid sessionId,
            CancellationToken ct = default);

        /// <summary>
        /// Raw sessions for one book, optionally scoped to a section —
        /// the due resolver's internal read. Null <paramref name="sectionIndex"/>
        /// = whole-book sessions; null <paramref name="userId"/> = all of the
        /// account's readers (default). Main thread only (marshals to it
        /// internally); empty on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSession>> GetSessionsForBookSectionAsync(
            System.Guid bookId, int? sectionIndex,
            System.Guid? userId = null, CancellationToken ct = default);

        /// <summary>The submissions recorded under a session. UI thread.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSubmission>> GetSubmissionsAsync(
            System.Guid sessionId, CancellationToken ct = default);

        /// <summary>
        /// Submissions for a set of sessions in one round trip — the
        /// "assessments carousel" read (the
        /// student's own tab renders from a single RLS-scoped SELECT).
        /// The caller owns the id set (list-view scope + any filters)
        /// and correlates rows via each submission's own session_id.
        /// Empty in → empty out, no round trip. Main thread only
        /// (marshals to it internally); empty on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSubmission>> GetSubmissionsForSessionsAsync(
            IReadOnlyCollection<System.Guid> sessionIds, CancellationToken ct = default);

        /// <summary>
        /// Quiz-cadence reads (the launcher's due dates and "local last time
        /// given"). Null <paramref name="sectionIndex"/> = whole-book.
        /// Main thread only (marshals to it internally); empty on error
        /// (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSectionCadenceEntry>> GetCadenceAsync(
            System.Guid bookId, int? sectionIndex, System.Guid userId,
            CancellationToken ct = default);

        /// <summary>The reader's spelling sessions for the launcher's quiz
        /// cadence, optionally bounded by start time. Sessions only (no
        /// submissions) — the list the cadence record is built from; RLS
        /// restricts it to the authenticated account. Main thread only
        /// (marshals to it internally); empty on error (logged).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSession>> GetSessionsForReaderAsync(
            System.Guid readerId, DateTimeOffset? since = null,
            CancellationToken ct = default);

        /// <summary>
        /// Query sessions, optionally scoped by user and/or book. Null user/book
        /// = no filter on that axis. Main thread only (marshals to it
        /// internally); empty on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SpellingSession>> QueryAsync(
            System.Guid? userId, System.Guid? bookId, CancellationToken ct = default);


        /// <summary>
        /// Upload one full-scan page's JPEG; returns the blob path the caller
        /// records in sheet_paths (ordered). Needs an authenticated session
        /// (RLS path scoping is to the auth UID). UI
        /// thread; throws <c>InvalidOperationException</c> when not connected.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> UploadSubmissionPhotoAsync(System.Guid sessionId, byte[] jpeg,
            CancellationToken ct = default);

        /// <summary>
        /// Mint the short-lived browser-fetch URL for a stored blob and record
        /// its expiry (v18) so reads can tell live URLs from stale ones.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> GetSignedUrlAsync(string blobPath, CancellationToken ct = default);

        /// <summary>
        /// Upload a per-word correct-pronunciation audio clip to the caller's
        /// logo-pipeline <c>spellingaudio/{auth.uid()}/{sessionId}_{n}{ext}</c>
        /// path (n unique, monotonically increasing within the session). The
        /// caller picks the extension (.mp3 for synthesised picks, .m4a for
        /// native-recited); MIME type is chosen accordingly. RLS path scoping
        /// is to auth UID — teacher-helpers write clips they'll review.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> UploadSubmissionAudioAsync(System.Guid sessionId, Stream content, string contentType,
            CancellationToken ct = default);

        /// <summary>Replace a submission's detection verdict fields in place
        /// after a reanalyse (schema v24) — never touches the immutable
        /// audio. A sheet re-check also gives (by name, after ct) the review
        /// flag, feedback and transcription of its new verdict; left null they
        /// stay. UI thread; best-effort caller.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task UpdateSubmissionReanalysisAsync(System.Guid submissionId, bool? isCorrect,
            double? correctnessMark, int? durationMs, int? speechStartMs, int? speechEndMs,
            CancellationToken ct = default, bool? needsParentReview = null, string? feedback = null, string? transcription = null);

        /// <summary>Cache a submission's v20 photo crop window, and —
        /// <paramref name="anchor"/> given — its detected page anchor (x,y)
        /// plus the manual flag, in one UPDATE (no second round trip,
        /// within the "no client SQL loops" discipline).
        /// UI thread; best-effort caller.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetSubmissionCropWindowAsync(System.Guid submissionId,
            double? x, double? y, double? w, double? h,
            SubmissionSheetAnchor? anchor = null,
            bool? isManual = null,
            CancellationToken ct = default);

        /// <summary>
        /// Photo-first (v20): replace one sheet image's blob path in the
        /// session's ordered sheet list (base draw included). {get → set}
        /// read-modify-write — the client's single coordination queue keeps
        /// two edits from interleaving; never a SQL-side array edit. Returns
        /// the 0-based index. UI thread; throws
        /// <c>InvalidOperationException</c> when the session has no sheet list
        /// or the path isn't listed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<int> EditSheetAsync(System.Guid sessionId, string oldBlobPath, string newBlobPath,
            CancellationToken ct = default);

        /// <summary>
        /// Photo-first (v20 undo): restore an Edited time machine's base draw
        /// (v0) as the sole surviving assessment — drop every other sheet
        /// path and purge their blob media, so the marks rest on what was
        /// captured first and edits don't accumulate. The current sheet is
        /// never deleted — the caller passes the session's base draw; a
        /// single-element list short-circuits to a no-op returning its
        /// index 0. Retake-ghost rows are rescued into v0 then purged, all
        /// under one session whose page logs have committed (SubmissionPageLog,
        /// Race H6) — first by awaiting their uploads when
        /// checkpointed before the post completed (Race H7), then by
        /// restaging parked BLOB rows forward when their uploads RETRIED
        /// after the checkpoint (Race H8) — before the purge, so no
        /// relinked row can dangle on a rm'd blob. Returns v0's index
        /// (0). UI thread; throws
        /// <c>InvalidOperationException</c> when a synced session can't
        /// record the loss.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<int> UndoSheetEditAsync(System.Guid sessionId, string blobPath,
            CancellationToken ct = default);

        /// <summary>Delete a session (retention). Children CASCADE (v18) —
        /// the storage blobs do NOT; the caller removes those separately.
        /// UI thread.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task DeleteSessionAsync(System.Guid sessionId, CancellationToken ct = default);
    }
}
