using AlmeBex.Core.Spelling;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One spelling run: a kid (or a parent's self-test) handwrites a snapshotted word
/// list. Kids insert sessions under their own OS with a server-minted Guid id (reserve) and
/// may complete their own NewAttempt/NewScoredAttempt ones; System-owned ones are created
/// atomically at book enrolment and never become kid-attemptable. POCO mirror of
/// SpellingSessionEntity.</summary>
public class SpellingSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid? BookId { get; set; }
    public string? BookTitleSnapshot { get; set; }
    public int? SectionIndex { get; set; }
    public SpellingMode Mode { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Nullable, unlike StartedAt, so a session can exist before it has a completion time.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
    public double? OverallMark { get; set; }
    /// <summary>
    /// Stored counts; this type does not derive them from its submissions.
    /// </summary>
    public int WordsTotal { get; set; }
    public int WordsCorrect { get; set; }
    /// <summary>True when every attempt is ILLEGIBLE (heavy cross-outs) — a parent session
    /// should prompt "add a photo for the school teacher".</summary>
    public bool NeedsPhoto { get; set; }
    /// <summary>
    /// Null and an empty list are distinct values here.
    /// </summary>
    public IReadOnlyList<string>? SheetPaths { get; set; }
    public string? AnalysisAppVersion { get; set; }
    public DateTimeOffset? AnalysedAt { get; set; }
}
