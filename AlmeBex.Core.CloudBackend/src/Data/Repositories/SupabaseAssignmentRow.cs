/*
 * Binds one assignment_progress row to properties through Postgrest Table, PrimaryKey and Column
 * attributes, and ToModel converts that row into the app's Assignment. The repository's queries,
 * and its realtime callback, use this type for both reading and filtering. ToModel swaps in empty
 * strings for missing titles and author fields, parses the kind strings through
 * AssignmentKindWire, and parses the due date with the invariant culture. It also derives the
 * SetByTeacher and IsCancelled flags from the author kind and the cancellation time.
 */
namespace AlmeBex.Core.CloudBackend.Data.Repositories;

using System;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

// Fused wire row for `assignment_progress`: it carries the assignment's own
// columns together with its progress counters, so `ToModel()` yields one
// `Assignment` per row.
[Table("assignment_progress")]
internal class SupabaseAssignmentRow : BaseModel
{
    // --- Assignment columns ---

    [PrimaryKey("assignment_id", false)]
    public Guid AssignmentId { get; set; }
    [Column("reader_id")]  public Guid ReaderId { get; set; }
    [Column("family_id")]  public Guid FamilyId { get; set; }
    [Column("book_id")]   public Guid? BookId { get; set; }
    [Column("book_title")] public string? BookTitle { get; set; }
    /// <summary>
    /// A null SectionIndex is copied through as null.
    /// </summary>
    [Column("section_index")] public int? SectionIndex { get; set; }

    /// <summary>
    /// Both kinds arrive as wire strings and are parsed only in ToModel.
    /// </summary>
    [Column("activity_kind")] public string? ActivityKind { get; set; }
    [Column("score_activity_kind")] public string? ScoreActivityKind { get; set; }

    [Column("target_count")]    public int TargetCount { get; set; }
    [Column("target_score_pct")] public double? TargetScorePct { get; set; }
    [Column("stop_early")]      public bool StopEarly { get; set; }
    /// <summary>
    /// The due date is kept as the raw column string. ToModel parses it, and an empty or
    /// unparseable value becomes a null DueOn.
    /// </summary>
    [Column("due_on")]          public string? DueOnRaw { get; set; }
    /// <summary>
    /// The repository's list queries sort on this column, newest first.
    /// </summary>
    [Column("counts_from")]     public DateTimeOffset CountsFrom { get; set; }
    [Column("note")]            public string? Note { get; set; }

    [Column("author_id")]   public Guid? AuthorId { get; set; }
    [Column("author_name")] public string? AuthorName { get; set; }
    /// <summary>
    /// Only the exact, case-sensitive value "teacher" sets SetByTeacher.
    /// </summary>
    [Column("author_kind")] public string? AuthorKind { get; set; }

    [Column("manually_done_at")]      public DateTimeOffset? ManuallyDoneAt { get; set; }
    [Column("manually_done_by_name")] public string? ManuallyDoneByName { get; set; }

    /// <summary>
    /// A non-null CancelledAt marks the row as cancelled, both for IsCancelled and for the
    /// repository's cancelled_at filter.
    /// </summary>
    [Column("cancelled_at")]     public DateTimeOffset? CancelledAt { get; set; }
    [Column("cancelled_by_name")] public string? CancelledByName { get; set; }
    [Column("cancel_reason")]   public string? CancelReason { get; set; }

    // --- Progress counters ---

    [Column("times_done")] public int TimesDone { get; set; }
    /// <summary>
    /// These counters are computed by the server, and ToModel copies them without recalculating.
    /// </summary>
    [Column("remaining")]  public int Remaining { get; set; }
    [Column("last_attempt_at")] public DateTimeOffset? LastAttemptAt { get; set; }
    [Column("best_score")]     public double? BestScore { get; set; }
    [Column("count_met")]     public bool CountMet { get; set; }
    [Column("score_met")]     public bool ScoreMet { get; set; }
    [Column("completed_manually")] public bool CompletedManually { get; set; }
    [Column("is_complete")]  public bool IsComplete { get; set; }
    [Column("met_at")]       public DateTimeOffset? MetAt { get; set; }

    /// <summary>
    /// When Parse yields null, Kind falls back to the enum's default value while ScoreKind stays
    /// null. For example, a row with no book title and no author name gives an Assignment with
    /// empty strings for both, not nulls.
    /// </summary>
    public Assignment ToModel() => new()
    {
        Id = AssignmentId,
        ReaderId = ReaderId,
        FamilyId = FamilyId,
        BookId = BookId,
        BookTitle = BookTitle ?? "",
        SectionIndex = SectionIndex,
        Kind = AssignmentKindWire.Parse(ActivityKind) ?? default,
        ScoreKind = AssignmentKindWire.Parse(ScoreActivityKind),
        TargetCount = TargetCount,
        TargetScorePct = TargetScorePct,
        StopEarly = StopEarly,
        DueOn = DateOnly.TryParse(DueOnRaw, System.Globalization.CultureInfo.InvariantCulture, out var due) ? due : null,
        CountsFrom = CountsFrom,
        Note = Note,
        AuthorId = AuthorId,
        AuthorName = AuthorName ?? "",
        AuthorKind = AuthorKind ?? "",
        SetByTeacher = AuthorKind == "teacher",
        ManuallyDoneAt = ManuallyDoneAt,
        ManuallyDoneByName = ManuallyDoneByName,
        CancelledAt = CancelledAt,
        CancelledByName = CancelledByName,
        CancelReason = CancelReason,
        IsCancelled = CancelledAt is not null,
        TimesDone = TimesDone,
        Remaining = Remaining,
        LastAttemptAt = LastAttemptAt,
        BestScore = BestScore,
        CountMet = CountMet,
        ScoreMet = ScoreMet,
        CompletedManually = CompletedManually,
        IsComplete = IsComplete,
        MetAt = MetAt,
    };
}
