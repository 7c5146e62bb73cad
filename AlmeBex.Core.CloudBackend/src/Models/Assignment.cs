/*
 * Maps a row read from the assignments table. Its properties use init accessors, so an instance
 * stays fixed once the Postgrest client has filled it. Besides the fields chosen when the
 * assignment is set, it carries progress columns such as TimesDone, Remaining, BestScore and the
 * met and complete flags. NewAssignment and AssignmentEdit write only the editable subset, so
 * these progress values arrive as the database reports them.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.Teaching;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One row of public.assignments, with its progress embedded.
/// </summary>
[Table("assignments")]
public sealed class Assignment : BaseModel
{
    /// <summary>
    /// The false argument keeps id out of insert payloads.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; init; }

    [Column("reader_id")]
    public Guid ReaderId { get; init; }

    [Column("family_id")]
    public Guid FamilyId { get; init; }

    [Column("book_id")]
    public Guid? BookId { get; init; }

    [Column("book_title")]
    public string BookTitle { get; init; } = null!;

    [Column("section_index")]
    public int? SectionIndex { get; init; }

    /// <summary>
    /// The database stores kinds in snake_case; AssignmentKindWire converts them, so a member named
    /// EchoReading becomes echo_reading.
    /// </summary>
    [Column("kind")]
    public AssignmentKind Kind { get; init; }

    [Column("score_kind")]
    public AssignmentKind? ScoreKind { get; init; }

    [Column("target_count")]
    public int TargetCount { get; init; }

    /// <summary>
    /// Null means no score target. Because AssignmentEdit treats null as leave unchanged, removing
    /// a target needs ClearTargetScore rather than a null value.
    /// </summary>
    [Column("target_score_pct")]
    public double? TargetScorePct { get; init; }

    [Column("stop_early")]
    public bool StopEarly { get; init; }

    /// <summary>
    /// Likewise, AssignmentEdit needs ClearDueOn to remove a due date.
    /// </summary>
    [Column("due_on")]
    public DateOnly? DueOn { get; init; }

    /// <summary>
    /// CountsFrom is optional on NewAssignment but non-nullable here.
    /// </summary>
    [Column("counts_from")]
    public DateTimeOffset CountsFrom { get; init; }

    [Column("note")]
    public string? Note { get; init; }

    [Column("author_id")]
    public Guid? AuthorId { get; init; }

    [Column("author_name")]
    public string AuthorName { get; init; } = null!;

    [Column("author_kind")]
    public string AuthorKind { get; init; } = null!;

    /// <summary>
    /// This and IsCancelled come from the row as read.
    /// </summary>
    [Column("set_by_teacher")]
    public bool SetByTeacher { get; init; }

    [Column("manually_done_at")]
    public DateTimeOffset? ManuallyDoneAt { get; init; }

    [Column("manually_done_by_name")]
    public string? ManuallyDoneByName { get; init; }

    [Column("cancelled_at")]
    public DateTimeOffset? CancelledAt { get; init; }

    [Column("cancelled_by_name")]
    public string? CancelledByName { get; init; }

    [Column("cancel_reason")]
    public string? CancelReason { get; init; }

    [Column("is_cancelled")]
    public bool IsCancelled { get; init; }

    [Column("times_done")]
    public int TimesDone { get; init; }

    [Column("remaining")]
    public int Remaining { get; init; }

    [Column("last_attempt_at")]
    public DateTimeOffset? LastAttemptAt { get; init; }

    [Column("best_score")]
    public double? BestScore { get; init; }

    [Column("count_met")]
    public bool CountMet { get; init; }

    [Column("score_met")]
    public bool ScoreMet { get; init; }

    [Column("completed_manually")]
    public bool CompletedManually { get; init; }

    [Column("is_complete")]
    public bool IsComplete { get; init; }

    [Column("met_at")]
    public DateTimeOffset? MetAt { get; init; }
}
