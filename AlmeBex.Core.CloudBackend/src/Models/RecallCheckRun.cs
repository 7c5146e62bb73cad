using AlmeBex.Core.Recall;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One completed recall check-in — a 5/10/15-word set the kid did and scored. A bounded
/// log row: the parent writes <b>only a fresh post-completion INSERT</b>; kids never write it.
/// Mirrors the phone's <c>CheckInRunEntity</c>/<c>CheckInRun</c> so the same run reads identically
/// everywhere.</summary>
public sealed record RecallCheckRun
{
    /// <summary>
    /// Required members: an object initializer that leaves out any of them fails to compile, so a
    /// row cannot exist without its id, user, language, both timestamps and answers.
    /// </summary>
    public required Guid Id { get; init; }
    public required Guid UserId { get; init; }
    /// <summary>The book checked; nullable for a pasted-text set (no book).</summary>
    public Guid? BookId { get; init; }
    /// <summary>Book title when known, else the sentence preview / <c>PASTED TEXT</c> — frozen
    /// at save.</summary>
    public string? BookTitleSnapshot { get; init; }
    /// <summary>"en" or "zh" — the language the words were picked from.</summary>
    public required string Language { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// DateTimeOffset keeps each device's offset, and comparisons still use the UTC instant, so
    /// runs saved in different time zones order correctly.
    /// </summary>
    public required DateTimeOffset CompletedAt { get; init; }
    /// <summary>App version snapshot (phone <c>IAppVersion</c>); attributes scoring logic to a
    /// release in cross-child history.</summary>
    public string? AppVersion { get; init; }
    /// <summary>One per set word, in order — <see cref="RecallOutcome"/> strings joined.</summary>
    public required IReadOnlyList<RecallOutcome> Answers { get; init; }
    /// <summary>True when the kid recorded an answer for every word. Derived server-side on
    /// insert exactly like the phone; note the phone's 15-words-back-in-15-seconds speed bonus
    /// is a render-time tick the phone never persists, so there is no server speed-bonus parity
    /// to maintain (unlike spelling's locked 1:1 Core port).</summary>
    public bool Completed { get; init; }
}
