using System;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// One reading session as the Insights projection and widget feed read it: the chain/book it
/// belongs to, when it started, and — <c>true</c> only for a full attempt that produced a real
/// score — the per-session percentage the visible headline is the mean of.
/// </summary>
/// <remarks>
/// An echo read is stored through the same pipeline but NEVER produces one of these rows:
/// it scores against an utterance group or single
/// word, not the book, and the authoring tool is the source of truth for its page word count —
/// so <c>EchoInsightService.BuildEntry</c> returns <c>null</c> outright rather than guessing a
/// cognitive-load score whose only input is whatever words the engine happened to hear
/// (including the surrounding silence, which is airtime, not text). Two consumers already
/// filter <c>CaptureKind == "echo"</c> on their own, not on <see cref="CountsAsReading"/> —
/// the learning-path prefill and the chain-eligibility query — and both remain correct with
/// echo rows absent, so no call site needs to change for this removal.
///
/// <see cref="IsEchoRead"/>/<see cref="IsOralRead"/> stay forward-compatible in case a future
/// surface decides otherwise; <see cref="CountsAsReading"/> is unaffected by either.
/// </remarks>
public sealed record SessionScore(
    Guid SessionId,
    Guid? BookId,
    DateTimeOffset StartedAt,
    bool IsComplete,
    double? AccuracyPct,
    int? WordsExpected = null,
    DateTimeOffset? EndedAt = null,
    Guid? CaptureId = null,
    // The capture this session was
    // scored against — any kind — and that capture's kind, projected in the SAME row so the
    // local lane never has to query captures keyed by BookId directly. BookId's value was
    // always a CAPTURE id, not a book id — a dishonest cross-reference, and the whole reason
    // the WPM lane had to gate on `capture_kind = 'book'`. Both may be null for
    // legacy sessions recorded before the bridge migration; callers must not assume either is
    // set. See ActivityStore.SessionAccuracyRow/SessionAccuracyHistory.
    string? CaptureKind = null,
    // Display unit for echo reads (e.g. "time.ymd"); null on non-echo kinds.
    // See ActivityStore.SessionAccuracyRow for the WordsExpected-measures-units coupling.
    string? EchoUnit = null,
    // Snapshot of the book title at the time the session was recorded (schema v7).
    // Null for sessions recorded before the column existed; callers should fall back
    // to the live capture-derived title when this is absent.
    string? BookTitleSnapshot = null)
{
    /// <summary>Echo reads — countable, never greybox-eligible (hidden mapping by label).</summary>
    public bool IsEchoRead => CaptureKind is "echo";

    /// <summary>
    /// Word echo — one tap per countable note-frequency segment, scored as correct or incorrect.
    /// The engine classifies a counting segment as a hit iff its pitch sits
    /// within ±1 semitone of the target and every breath margin (between the target and the
    /// neighboring targets) reads clearly unwatched: a segment completing past a sub-threshold
    /// mic stays <c>unheard</c> and scores as miss with the renshuu red pip (coarse interim
    /// sensitivity — the calibration spike's denser data refines the ceilings).
    /// </summary>
    public bool IsWordEcho => IsEchoRead && EchoUnit is "note-frequency";

    /// <summary>Line echo — boolean per note-length segment (kept).</summary>
    public bool IsLineEcho => IsEchoRead && EchoUnit is not null and not "note-frequency";

    /// <summary>
    /// Whether this row is an oral reading (practice, boolean, no judgment).
    ///
    /// True only for <c>free-read</c> — the Card Mode 4 dictation path.
    ///
    /// Assemble and echo are intentionally excluded:
    /// assemble scores correctness, not silence, so a learner who runs the sandstorm and
    /// finishes in 12 seconds would have their espressivo grade compressed if time_score
    /// counted silence as enunciation. Echo has no authoritative page word count and its
    /// boolean per-segment outcome would dilute the metric — deferred.
    /// </summary>
    public bool IsOralRead => CaptureKind == "free-read";

    /// <summary>
    /// Whether this row is a "reading bout" by the richer/poorer grammar
    /// — an attempt the learner could genuinely score as correct or
    /// incorrect, so it can be poor and sessions can compare across time without being
    /// artificially depressed by echo/oral tasks the user cannot fail.
    ///
    /// An unknown/null kind (a legacy pre-bridge session, or an echo kind this build's
    /// <see cref="CaptureKind"/> projection no longer names) is treated as non-counting
    /// rather than default-true: the grammar's entry criterion is "had a chance to get it
    /// right", which can't be established for a row whose task kind is unrecorded — better
    /// to drop it from the competitive lane than silently misgrade an echo read as a miss,
    /// since the competitive lane and the personal-best projection both build on this signal.
    /// </summary>
    public bool CountsAsReading => CaptureKind is "word";
}
