using System.ComponentModel.DataAnnotations.Schema;
using AlmeBex.Core.Composition;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One graded composition attempt. The plan itself is a single JSON blob
/// (<see cref="PlanJson"/>).
/// </summary>
[Table("composition_attempts", Schema = "public")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515", Justification = "Supabase.Postgrest content model, instantiated by the EF entity converter.")]
public sealed class CompositionAttempt
{
    [Column("id", TypeName = "uuid")] public Guid Id { get; set; }
    [Column("user_id", TypeName = "uuid")] public Guid UserId { get; set; }
    /// <summary>
    /// Scopes the attempt to a family, the unit sharing is scoped to.
    /// </summary>
    [Column("family_id", TypeName = "uuid")] public Guid FamilyId { get; set; }
    [Column("language", TypeName = "text")] public string Language { get; set; } = "";

    [Column("school_year", TypeName = "integer")] public int SchoolYear { get; set; }

    /// <summary>The exam prompt the child is responding to.</summary>
    [Column("prompt_key", TypeName = "text")] public string PromptKey { get; set; } = "";
    [Column("prompt_title", TypeName = "text")] public string? PromptTitle { get; set; }
    [Column("prompt_text", TypeName = "text")] public string? PromptText { get; set; }

    /// <summary>JSON-serialized composition plan.</summary>
    [Column("plan_json", TypeName = "jsonb")]
    public string PlanJson { get; set; } = "";

    /// <summary>One blob path per ink page, in page order.</summary>
    [Column("page_blob_paths", TypeName = "jsonb")]
    public IReadOnlyList<string> PageBlobPaths { get; set; } = [];

    /// <summary>
    /// OCR transcript. The child may edit it; <see cref="IsTranscriptConfirmed"/>
    /// is the advance gate.
    /// </summary>
    [Column("transcript", TypeName = "text")] public string? Transcript { get; set; }
    /// <summary>
    /// Confirmation needs both this timestamp and a non-blank Transcript, so blanking the
    /// transcript after confirming turns IsTranscriptConfirmed back to false.
    /// </summary>
    [Column("transcript_confirmed_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset? TranscriptConfirmedAt { get; set; }

    /// <summary>
    /// Nullable, so an attempt not yet counted differs from one counted at zero.
    /// </summary>
    [Column("unit_count", TypeName = "integer")]
    public int? UnitCount { get; set; }

    /// <summary>Ruled lines on the sheet printed for the piece; null when none was printed.</summary>
    [Column("ruled_lines", TypeName = "integer")]
    public int? RuledLines { get; set; }

    /// <summary>
    /// Defaults to construction time in UTC, so an attempt created in code is stamped without
    /// setting it.
    /// </summary>
    [Column("started_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null while the attempt has not completed.
    /// </summary>
    [Column("completed_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset? CompletedAt { get; set; }

    [Column("feedback_summary", TypeName = "text")] public string? FeedbackSummary { get; set; }

    /// <summary>
    /// In HasFeedback, &amp;&amp; binds tighter than ||, so this flag counts only together with a
    /// non-blank ParentNote. The flag alone, with the other three blank, leaves HasFeedback false.
    /// FeedbackSummary or FeedbackJson alone is enough.
    /// </summary>
    [Column("needs_parent_review", TypeName = "integer")]
    public bool NeedsParentReview { get; set; }
    [Column("parent_note", TypeName = "text")] public string? ParentNote { get; set; }

    /// <summary>Last time the feedback payload was (re)fetched.</summary>
    [Column("feedback_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset? FeedbackAt { get; set; }

    /// <summary>JSON-serialized feedback payload.</summary>
    [Column("feedback_json", TypeName = "jsonb")]
    public string? FeedbackJson { get; set; }

    /// <summary>Computed from the feedback columns rather than stored.</summary>
    [NotMapped]
    public bool HasFeedback => NeedsParentReview && !string.IsNullOrWhiteSpace(ParentNote)
                               || !string.IsNullOrWhiteSpace(FeedbackSummary) || !string.IsNullOrWhiteSpace(FeedbackJson);

    /// <summary>Set once the child has reviewed the transcript and advanced.</summary>
    [NotMapped]
    public bool IsTranscriptConfirmed => TranscriptConfirmedAt is not null && !string.IsNullOrWhiteSpace(Transcript);
}

/// <summary>
/// The findings the grader produced over a transcript. The parent dismisses
/// findings server-side, and re-evaluation supersedes them.
/// </summary>
[Table("composition_findings", Schema = "public")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515", Justification = "Supabase.Postgrest content model, instantiated by the EF entity converter.")]
public sealed class CompositionFinding
{
    [Column("id", TypeName = "uuid")] public Guid Id { get; set; }
    /// <summary>
    /// Refers to the CompositionAttempt row this finding was produced for.
    /// </summary>
    [Column("attempt_id", TypeName = "uuid")] public Guid AttemptId { get; set; }
    [Column("user_id", TypeName = "uuid")] public Guid UserId { get; set; }
    [Column("category", TypeName = "text")] public CompositionFindingCategory Category { get; set; }
    [Column("excerpt", TypeName = "text")] public string Excerpt { get; set; } = "";
    [Column("char_offset", TypeName = "integer")] public int CharOffset { get; set; }
    [Column("explanation", TypeName = "text")] public string Explanation { get; set; } = "";
    [Column("suggestion", TypeName = "text")] public string? Suggestion { get; set; }

    /// <summary>The component's own note, used by the summary instead of <see cref="Explanation"/>.</summary>
    [Column("component_feedback", TypeName = "text")] public string ComponentFeedback { get; set; } = "";

    /// <summary>
    /// How firm the match is. This is separate from severity, so a low-confidence
    /// hit is not presented as a plain mistake on the child's own text.
    /// </summary>
    [Column("confidence", TypeName = "text")] public CompositionFindingConfidence Confidence { get; set; }
    /// <summary>
    /// DismissedByParent and DismissedAt are separate columns. IsLive reads only DismissedAt and
    /// SupersededAt, so a finding stays live until one of those timestamps is set.
    /// </summary>
    [Column("dismissed_by_parent", TypeName = "integer")] public bool DismissedByParent { get; set; }
    [Column("dismissed_at", TypeName = "timestamp with time zone")] public DateTimeOffset? DismissedAt { get; set; }
    /// <summary>
    /// Set when re-evaluation retired this finding. It stays in the table as part
    /// of the triage history.
    /// </summary>
    [Column("superseded_at", TypeName = "timestamp with time zone")] public DateTimeOffset? SupersededAt { get; set; }

    /// <summary>Still on the child's current text.</summary>
    [NotMapped]
    public bool IsLive => DismissedAt is null && SupersededAt is null;
}
