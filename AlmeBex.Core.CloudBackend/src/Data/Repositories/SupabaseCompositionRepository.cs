/*
 * Stores composition attempts and their findings in the composition_attempts and
 * composition_findings tables through the Supabase Postgrest client. The two nested row classes
 * map between those tables and the domain models. StartAsync inserts an attempt and returns the id
 * the database gave it, and UpdateAsync later rewrites that row as a whole. RecordFindingsAsync
 * replaces an attempt's live findings by stamping the old ones superseded and inserting the new
 * set, copying the attempt's user id onto each row. The read methods filter by user or attempt,
 * and a finding counts as live while both DismissedAt and SupersededAt are null.
 */
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Cloud writer for the Composition Analyzer.
    /// </summary>
    public sealed class SupabaseCompositionRepository : ICompositionRepository
    {
        /// <summary>
        /// Every query in the class goes through this client, and each method sends its requests in
        /// sequence.
        /// </summary>
        private readonly Supabase.Client _supabase;
        private readonly IAuthService _auth;
        private readonly ILogger<SupabaseCompositionRepository> _logger;

        /// <summary>
        /// Only stores the injected client, auth service and logger. No request or session work
        /// happens here, so construction never reaches the network.
        /// </summary>
        public SupabaseCompositionRepository(Supabase.Client supabase, IAuthService auth, ILogger<SupabaseCompositionRepository> logger)
        {
            _supabase = supabase;
            _auth = auth;
            _logger = logger;
        }

        /// <summary>
        /// Inserts a row built from the attempt and returns the id from the row the insert sends
        /// back. Because the primary key is marked as not inserted, that id is assigned by the
        /// database rather than taken from attempt.Id, and the passed attempt is not changed, so
        /// callers must keep the returned value.
        /// </summary>
        public async Task<Guid> StartAsync(CompositionAttempt attempt, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(attempt);
            var response = await _supabase.From<SupabaseCompositionAttemptRow>()
                .Insert(SupabaseCompositionAttemptRow.FromDomain(attempt), cancellationToken: ct);
            // If the response holds no model, the null falls through to the throw, so callers
            // never receive Guid.Empty.
            return response.Models.FirstOrDefault()?.Id
                ?? throw new InvalidOperationException("No row returned from insert composition_attempts.");
        }

        /// <summary>
        /// Sends every mapped column from the attempt, so domain nulls overwrite stored values. The
        /// target row is matched by the model's primary key, which means attempt.Id must be the id
        /// that StartAsync returned.
        /// </summary>
        public async Task UpdateAsync(CompositionAttempt attempt, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(attempt);
            await _supabase.From<SupabaseCompositionAttemptRow>()
                .Update(SupabaseCompositionAttemptRow.FromDomain(attempt), cancellationToken: ct);
        }

        /// <summary>
        /// Newest first by StartedAt, capped at limit rows. For example, a user with 60 attempts
        /// and the default limit of 50 gets the 50 most recently started ones.
        /// </summary>
        public async Task<IReadOnlyList<CompositionAttempt>> GetForUserAsync(Guid userId, int limit = 50, CancellationToken ct = default)
        {
            var response = await _supabase.From<SupabaseCompositionAttemptRow>()
                .Where(r => r.UserId == userId)
                .Order(r => r.StartedAt, Constants.Ordering.Descending)
                .Limit(limit)
                .Get(ct);
            return response.Models.Select(r => r.ToDomain()).ToList();
        }

        /// <summary>Null when there is no attempt with this id.</summary>
        public async Task<CompositionAttempt> GetAsync(Guid attemptId, CancellationToken ct = default) =>
            (await _supabase.From<SupabaseCompositionAttemptRow>().Where(r => r.Id == attemptId).Single(ct))?.ToDomain();

        /// <summary>The prompts of the child's completed attempts.</summary>
        public async Task<IReadOnlySet<string>> GetWrittenPromptKeysAsync(Guid userId, CancellationToken ct = default)
        {
            // Only attempts with CompletedAt set count, so a prompt that has only been started is
            // not reported as written.
            var response = await _supabase.From<SupabaseCompositionAttemptRow>()
                .Where(r => r.UserId == userId && r.CompletedAt != null)
                .Get(ct);
            // Null or empty keys are dropped and repeats collapse. For example, two completed
            // attempts on the same prompt plus one with an empty key give a set of one key.
            return response.Models.Select(r => r.PromptKey).Where(k => !string.IsNullOrEmpty(k)).ToHashSet()!;
        }

        /// <summary>
        /// The attempt's live findings are marked superseded (they stay as triage history), then the
        /// assessment's findings are stored as the live ones.
        /// </summary>
        public async Task RecordFindingsAsync(Guid attemptId, CompositionAssessment assessment, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(assessment);
            // Loading the attempt first fails before any finding is touched when the id is
            // unknown. It also supplies the UserId that every new finding row carries for the
            // per-user queries.
            var attempt = await _supabase.From<SupabaseCompositionAttemptRow>().Where(r => r.Id == attemptId).Single(ct)
                ?? throw new InvalidOperationException($"Composition attempt not found: {attemptId}");
            // Superseding must run before the insert. New rows start with SupersededAt null, so
            // reversing the order would stamp the fresh findings as superseded too. All old rows
            // get the same timestamp, and because the update and the insert are separate requests,
            // a failed insert leaves the attempt with no live findings.
            await _supabase.From<SupabaseCompositionFindingRow>()
                .Where(f => f.AttemptId == attemptId && f.SupersededAt == null)
                .Set(f => f.SupersededAt!, DateTimeOffset.UtcNow)
                .Update(cancellationToken: ct);
            // An empty assessment still clears the previous live findings and leaves none live.
            // The early return only skips sending an empty insert.
            if (assessment.Findings.Count == 0) return;
            // All findings go in one batch insert. FromDomain leaves Id unset, so the database
            // assigns each id.
            await _supabase.From<SupabaseCompositionFindingRow>().Insert(assessment.Findings
                .Select(f => SupabaseCompositionFindingRow.FromDomain(f, attemptId, attempt.UserId))
                .ToList(), cancellationToken: ct);
        }

        /// <summary>Dismissed and superseded findings included, in text order.</summary>
        public async Task<IReadOnlyList<CompositionFinding>> GetFindingsAsync(Guid attemptId, CancellationToken ct = default)
        {
            // Sorting by CharOffset ascending gives reading order, whether or not a finding is
            // live.
            var response = await _supabase.From<SupabaseCompositionFindingRow>()
                .Where(f => f.AttemptId == attemptId)
                .Order(f => f.CharOffset, Constants.Ordering.Ascending)
                .Get(ct);
            return response.Models.Select(f => f.ToDomain()).ToList();
        }

        /// <summary>
        /// Spans all of the user's attempts and sets no ordering. Dismissed findings and findings
        /// superseded by a later RecordFindingsAsync are both excluded.
        /// </summary>
        public async Task<IReadOnlyList<CompositionFinding>> GetLiveFindingsForUserAsync(Guid userId, CancellationToken ct = default)
        {
            var response = await _supabase.From<SupabaseCompositionFindingRow>()
                .Where(f => f.UserId == userId && f.DismissedAt == null && f.SupersededAt == null)
                .Get(ct);
            return response.Models.Select(f => f.ToDomain()).ToList();
        }

        /// <summary>
        /// Dismissing sets DismissedAt to now and the flag to true, and undoing clears both. An
        /// undone finding becomes live again unless it has been superseded meanwhile.
        /// </summary>
        public async Task SetFindingDismissedAsync(Guid findingId, bool dismissed, CancellationToken ct = default) =>
            await _supabase.From<SupabaseCompositionFindingRow>()
                .Where(f => f.Id == findingId)
                .Set(f => f.DismissedAt!, dismissed ? DateTimeOffset.UtcNow : null)
                .Set(f => f.DismissedByParent, dismissed)
                .Update(cancellationToken: ct);
    }

    /// <summary>
    /// Each property maps one-to-one to a column of composition_attempts, through the Column and
    /// PrimaryKey attributes.
    /// </summary>
    [Supabase.Postgrest.Attributes.Table("composition_attempts")]
    internal sealed class SupabaseCompositionAttemptRow : BaseModel
    {
        /// <summary>
        /// The false argument keeps id out of inserts, so the database generates it.
        /// </summary>
        [Supabase.Postgrest.Attributes.PrimaryKey("id", false)] public Guid Id { get; set; }
        [Supabase.Postgrest.Attributes.Column("user_id")] public Guid UserId { get; set; }
        [Supabase.Postgrest.Attributes.Column("family_id")] public Guid FamilyId { get; set; }
        [Supabase.Postgrest.Attributes.Column("language")] public string? Language { get; set; }
        [Supabase.Postgrest.Attributes.Column("school_year")] public int SchoolYear { get; set; }
        [Supabase.Postgrest.Attributes.Column("prompt_key")] public string? PromptKey { get; set; }
        [Supabase.Postgrest.Attributes.Column("prompt_title")] public string? PromptTitle { get; set; }
        [Supabase.Postgrest.Attributes.Column("prompt_text")] public string? PromptText { get; set; }
        [Supabase.Postgrest.Attributes.Column("plan_json")] public string? PlanJson { get; set; }
        [Supabase.Postgrest.Attributes.Column("page_blob_paths")] public List<string>? PageBlobPaths { get; set; }
        [Supabase.Postgrest.Attributes.Column("transcript")] public string? Transcript { get; set; }
        [Supabase.Postgrest.Attributes.Column("transcript_confirmed_at")] public DateTimeOffset? TranscriptConfirmedAt { get; set; }
        [Supabase.Postgrest.Attributes.Column("unit_count")] public int? UnitCount { get; set; }
        [Supabase.Postgrest.Attributes.Column("ruled_lines")] public int? RuledLines { get; set; }
        [Supabase.Postgrest.Attributes.Column("started_at")] public DateTimeOffset StartedAt { get; set; }
        [Supabase.Postgrest.Attributes.Column("completed_at")] public DateTimeOffset? CompletedAt { get; set; }
        [Supabase.Postgrest.Attributes.Column("feedback_summary")] public string? FeedbackSummary { get; set; }
        [Supabase.Postgrest.Attributes.Column("needs_parent_review")] public bool NeedsParentReview { get; set; }
        [Supabase.Postgrest.Attributes.Column("parent_note")] public string? ParentNote { get; set; }
        [Supabase.Postgrest.Attributes.Column("feedback_at")] public DateTimeOffset? FeedbackAt { get; set; }
        [Supabase.Postgrest.Attributes.Column("feedback_json")] public string? FeedbackJson { get; set; }

        /// <summary>
        /// PageBlobPaths is spread into a new list, so the row does not share the domain object's
        /// collection. Id is copied but is not sent on insert.
        /// </summary>
        internal static SupabaseCompositionAttemptRow FromDomain(CompositionAttempt a) => new()
        {
            Id = a.Id,
            UserId = a.UserId,
            FamilyId = a.FamilyId,
            Language = a.Language,
            SchoolYear = a.SchoolYear,
            PromptKey = a.PromptKey,
            PromptTitle = a.PromptTitle,
            PromptText = a.PromptText,
            PlanJson = a.PlanJson,
            PageBlobPaths = [.. a.PageBlobPaths],
            Transcript = a.Transcript,
            TranscriptConfirmedAt = a.TranscriptConfirmedAt,
            UnitCount = a.UnitCount,
            RuledLines = a.RuledLines,
            StartedAt = a.StartedAt,
            CompletedAt = a.CompletedAt,
            FeedbackSummary = a.FeedbackSummary,
            NeedsParentReview = a.NeedsParentReview,
            ParentNote = a.ParentNote,
            FeedbackAt = a.FeedbackAt,
            FeedbackJson = a.FeedbackJson,
        };

        /// <summary>
        /// Null Language, PromptKey and PlanJson become empty strings, and a null PageBlobPaths
        /// becomes an empty list. The other nullable columns, such as PromptTitle and Transcript,
        /// stay null.
        /// </summary>
        internal CompositionAttempt ToDomain() => new()
        {
            Id = Id,
            UserId = UserId,
            FamilyId = FamilyId,
            Language = Language ?? "",
            SchoolYear = SchoolYear,
            PromptKey = PromptKey ?? "",
            PromptTitle = PromptTitle,
            PromptText = PromptText,
            PlanJson = PlanJson ?? "",
            PageBlobPaths = PageBlobPaths ?? [],
            Transcript = Transcript,
            TranscriptConfirmedAt = TranscriptConfirmedAt,
            UnitCount = UnitCount,
            RuledLines = RuledLines,
            StartedAt = StartedAt,
            CompletedAt = CompletedAt,
            FeedbackSummary = FeedbackSummary,
            NeedsParentReview = NeedsParentReview,
            ParentNote = ParentNote,
            FeedbackAt = FeedbackAt,
            FeedbackJson = FeedbackJson,
        };
    }

    /// <summary>
    /// Maps composition_findings. SupersededAt is written by RecordFindingsAsync, while DismissedAt
    /// and DismissedByParent are written by SetFindingDismissedAsync.
    /// </summary>
    [Supabase.Postgrest.Attributes.Table("composition_findings")]
    internal sealed class SupabaseCompositionFindingRow : BaseModel
    {
        [Supabase.Postgrest.Attributes.PrimaryKey("id", false)] public Guid Id { get; set; }
        [Supabase.Postgrest.Attributes.Column("attempt_id")] public Guid AttemptId { get; set; }
        [Supabase.Postgrest.Attributes.Column("user_id")] public Guid UserId { get; set; }
        [Supabase.Postgrest.Attributes.Column("category")] public CompositionFindingCategory Category { get; set; }
        [Supabase.Postgrest.Attributes.Column("excerpt")] public string? Excerpt { get; set; }
        [Supabase.Postgrest.Attributes.Column("char_offset")] public int CharOffset { get; set; }
        [Supabase.Postgrest.Attributes.Column("explanation")] public string? Explanation { get; set; }
        [Supabase.Postgrest.Attributes.Column("suggestion")] public string? Suggestion { get; set; }
        [Supabase.Postgrest.Attributes.Column("component_feedback")] public string? ComponentFeedback { get; set; }
        [Supabase.Postgrest.Attributes.Column("confidence")] public CompositionFindingConfidence Confidence { get; set; }
        [Supabase.Postgrest.Attributes.Column("dismissed_by_parent")] public bool DismissedByParent { get; set; }
        [Supabase.Postgrest.Attributes.Column("dismissed_at")] public DateTimeOffset? DismissedAt { get; set; }
        [Supabase.Postgrest.Attributes.Column("superseded_at")] public DateTimeOffset? SupersededAt { get; set; }

        /// <summary>
        /// The attempt and user ids come from the parameters, not from the finding. Id and the
        /// dismissal and supersession fields keep their defaults, so each inserted row starts out
        /// live.
        /// </summary>
        internal static SupabaseCompositionFindingRow FromDomain(CompositionFinding f, Guid attemptId, Guid userId) => new()
        {
            AttemptId = attemptId,
            UserId = userId,
            Category = f.Category,
            Excerpt = f.Excerpt,
            CharOffset = f.CharOffset,
            Explanation = f.Explanation,
            Suggestion = f.Suggestion,
            ComponentFeedback = f.ComponentFeedback,
            Confidence = f.Confidence,
        };

        /// <summary>
        /// Null Excerpt, Explanation and ComponentFeedback read back as empty strings, while
        /// Suggestion keeps null.
        /// </summary>
        internal CompositionFinding ToDomain() => new()
        {
            Id = Id,
            AttemptId = AttemptId,
            UserId = UserId,
            Category = Category,
            Excerpt = Excerpt ?? "",
            CharOffset = CharOffset,
            Explanation = Explanation ?? "",
            Suggestion = Suggestion,
            ComponentFeedback = ComponentFeedback ?? "",
            Confidence = Confidence,
            DismissedByParent = DismissedByParent,
            DismissedAt = DismissedAt,
            SupersededAt = SupersededAt,
        };
    }
}
