namespace AlmeBex.ViewModels;

/// <summary>
/// Input for the Book's one report destination (<c>ReportReady</c>): which reader's
/// reading log for which Book, for the whole book or a single reading session,
/// plus the classroom capture (Item 32) the session was recorded under, if any.
/// </summary>
/// <remarks>
/// <para>Started as Item 18's "produce on finish": reading a Book to its end took the reader
/// straight to a freshly produced report. Item 22 then generalised this off the end of a Book
/// onto <em>every</em> reading session — "session reporting may interrupt". A premature session
/// produces a session report (progress so far) without closing the Book; finishing the Book
/// produces the whole-Book report <i>and</i> closes <c>Reading</c>.</para>
///
/// <para>Pre-Item 22 an optional future <c>SessionId</c> seam was reused as a <i>selection</i>:
/// the report scoped to the one session, rather than the whole book. It was a
/// <see cref="System.Guid"/> only because reading-session grouping was about to be carried by
/// positional turns that had no natural id of their own (Decision 18) — and the report needed
/// that id to name the row.</para>
///
/// <para>Item 32 made reading a <em>session of turns</em> (Vocabulary: Reading session): the
/// session's turn rows exist from the instant the first is entered and
/// <see cref="Data.ReadingSession"/> is the container, so <c>SessionId</c> is now a
/// <em>live</em> <c>ReadingSession.Id</c> — the export only re-resolves it to the container to
/// scope a session's report. Item 18 had ruled that cheaper ("per-turn payloads could come from
/// the Sync DTOs") when the fifth transcription moment's progress-so-far snapshot was the only
/// consumer.</para>
/// </remarks>
public sealed record BookReportRequest(
    Guid ReaderId,
    Guid BookId,
    string ReaderName,
    string BookTitle,
    Guid? SessionId = null,
    BookReportKind Kind = BookReportKind.Reading,
    Guid? CaptureId = null,
    string? LessonLabel = null,
    SpellingSessionReportRequest? SpellingRun = null)
{
    /// <summary>
    /// The capture the session was recorded under — the Item 32 "recapture loop". The Reading
    /// report exports the first half the way <see cref="SpeakingLessonReportRequest.CaptureId"/>
    /// exports a speaking lesson's one promise: one submission per reported session, never a
    /// capture's sessions flattened together. Null when the session was recorded with no class
    /// create-chooser capture active (the basic standalone app), which folds the session into a
    /// single-turn submission of the same <c>type</c> but carries no
    /// <c>client_local_id</c> (Item 32 §5 answer: no standalone reconcile identity).
    /// </summary>
    /// <remarks>
    /// An id rather than a display label: <c>ReadingSession</c> has no text columns (it was
    /// designed that way in <c>LOCAL_DATA_CONTRACT.md</c> so the export and the Sync DTOs cannot
    /// drift apart) and the lesson's name — a <c>SpeakingLessonCapture.Title</c> or a report's
    /// document Title — is long, mutable, and would otherwise have leaked onto every reading
    /// session. The export resolves the id into the report's title and content.
    /// </remarks>
    public Guid? CaptureId { get; init; } = CaptureId;

    /// <summary>
    /// What the report's content names the lesson — a book's classroom title, a created
    /// lesson's generated title, or a default that falls out downstream (Item 14) — or null to
    /// leave the lesson unnamed. Resolved by whoever puts the session on the table
    /// (<c>ResolveLessonLabel</c>), not by the export: it is the teacher's nomination, not a
    /// field the export reads.
    /// </summary>
    public string? LessonLabel { get; init; } = LessonLabel;

    /// <summary>
    /// The run's Report inputs, present only when <see cref="Kind"/> is
    /// <see cref="BookReportKind.Spelling"/>. The Book <i>is</i> the Spelling lesson, so its
    /// pair and all lesson metadata already ride in this request's own fields above — only
    /// the per-run data lives here.
    /// </summary>
    public SpellingSessionReportRequest? SpellingRun { get; init; } = SpellingRun;
}

/// <summary>What the teacher is reporting on (Items 26/27).</summary>
public enum BookReportKind
{
    /// <summary>A reader's reading-log turns — every reading session's row and transcription.</summary>
    Reading,

    /// <summary>
    /// One of the library Book's classroom captures (<c>lesson = Book</c>), full
    /// <c>(A, B, turns)</c> run (Item 27). Item 32 moved a capture's sentence work to practice
    /// turns under one pair, so its reports come out under
    /// <see cref="SpeakingLesson"/> rather than here; what this kind still produces is a Book
    /// capture's own reading log — its <c>type = reading</c> turns, scoped by
    /// <see cref="BookReportRequest.CaptureId"/>, sent under the same contract v7 rules: one
    /// submission per reported session, never a capture's sessions flattened together.
    /// </summary>
    BookCapture,

    /// <summary>
    /// A teacher-created lesson (<c>lesson = Speaking</c>), full <c>(A, B, turns)</c> run
    /// (Item 27).
    /// </summary>
    SpeakingLesson,

    /// <summary>
    /// A teacher-created lesson as Item 14's <c>(A, B)</c>-only exception — the sentence saved
    /// out of any turns, or exactly what was played with Hide (meaning implied) on.
    /// </summary>
    SpeakingLessonExercise,

    /// <summary>
    /// A Spelling lesson (<c>lesson = Spelling</c>, Item 12): one activity — one run —
    /// where a missing word replaces the listen turn. It reports on the run alone;
    /// every other turn transcription stays Reading's (Item 28; §6 open question).
    /// </summary>
    Spelling,
}
