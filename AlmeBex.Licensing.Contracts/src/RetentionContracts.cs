/*
 * Declares the JSON shapes of report rows: duplicate sign-in accounts, per-reader efficacy
 * behaviour with a nested reads record, and an overall efficacy summary. Each property is bound to
 * a snake_case JSON name by JsonPropertyName, so C# names can change without changing the wire
 * format. With System.Text.Json, a required property missing from the payload makes
 * deserialization throw, while an optional one keeps its default: null for nullable types, false
 * for bools, and a fresh object for Reads.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One sign-in account with its providers text, private relay flag, emptiness flag, content summary
/// and possible-match text; only email, creation time and the two names may be absent.
/// </summary>
public sealed record DuplicateSignInAccountRow
{
    [JsonPropertyName("auth_user_id")] public required Guid AuthUserId { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("providers")] public required string Providers { get; init; }
    [JsonPropertyName("is_private_relay")] public required bool IsPrivateRelay { get; init; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
    [JsonPropertyName("family_name")] public string? FamilyName { get; init; }
    [JsonPropertyName("is_empty")] public required bool IsEmpty { get; init; }
    [JsonPropertyName("content")] public required DuplicateAccountContent Content { get; init; }
    [JsonPropertyName("possible_match")] public required string PossibleMatch { get; init; }
}

/// <summary>
/// One reader's activity and outcome measures: activity tallies are long, minute totals and cadence
/// are decimal, and score and mark fields are nullable decimals. EfficacySplits.DefaultFeatures
/// reads eleven of these through selectors that widen longs to decimal.
/// </summary>
public sealed record EfficacyBehaviourRow
{
    [JsonPropertyName("user_id")] public required Guid UserId { get; init; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
    /// <summary>
    /// The family id is required but its name may be null, so grouping by FamilyId works even where
    /// FamilyName is missing.
    /// </summary>
    [JsonPropertyName("family_id")] public required Guid FamilyId { get; init; }
    [JsonPropertyName("family_name")] public string? FamilyName { get; init; }
    [JsonPropertyName("age_band")] public string? AgeBand { get; init; }
    [JsonPropertyName("home_chinese")] public string? HomeChinese { get; init; }
    [JsonPropertyName("outside_chinese")] public string? OutsideChinese { get; init; }
    [JsonPropertyName("leisure_reading_chinese")] public string? LeisureReadingChinese { get; init; }
    [JsonPropertyName("media_chinese")] public string? MediaChinese { get; init; }
    [JsonPropertyName("course_level")] public string? CourseLevel { get; init; }
    [JsonPropertyName("school_level")] public string? SchoolLevel { get; init; }
    [JsonPropertyName("school_year")] public int? SchoolYear { get; init; }
    [JsonPropertyName("test_minutes")] public required decimal TestMinutes { get; init; }
    [JsonPropertyName("sessions")] public required long Sessions { get; init; }
    [JsonPropertyName("completions")] public required long Completions { get; init; }
    [JsonPropertyName("read_days")] public required long ReadDays { get; init; }
    [JsonPropertyName("practice_days")] public required long PracticeDays { get; init; }
    [JsonPropertyName("game_plays")] public required long GamePlays { get; init; }
    [JsonPropertyName("game_minutes")] public required decimal GameMinutes { get; init; }
    [JsonPropertyName("worksheet_sessions")] public required long WorksheetSessions { get; init; }
    [JsonPropertyName("active_days")] public required long ActiveDays { get; init; }
    [JsonPropertyName("cadence")] public required decimal Cadence { get; init; }
    [JsonPropertyName("recent_avg_score_pct")] public decimal? RecentAvgScorePct { get; init; }
    [JsonPropertyName("recent_sessions")] public required long RecentSessions { get; init; }
    [JsonPropertyName("prior_avg_score_pct")] public decimal? PriorAvgScorePct { get; init; }
    [JsonPropertyName("prior_sessions")] public required long PriorSessions { get; init; }
    [JsonPropertyName("score_delta")] public decimal? ScoreDelta { get; init; }
    [JsonPropertyName("books_completed")] public required long BooksCompleted { get; init; }
    [JsonPropertyName("completions_total")] public required long CompletionsTotal { get; init; }
    [JsonPropertyName("flashcard_sessions_completed")] public required long FlashcardSessionsCompleted { get; init; }
    /// <summary>
    /// Nullable here, but the Exposure index feature in EfficacySplits reads null as 0, so a
    /// missing index counts as zero there.
    /// </summary>
    [JsonPropertyName("exposure_index")] public decimal? ExposureIndex { get; init; }
    [JsonPropertyName("baseline_mark_pct")] public decimal? BaselineMarkPct { get; init; }
    [JsonPropertyName("latest_mark_pct")] public decimal? LatestMarkPct { get; init; }
    [JsonPropertyName("mark_improvement_pct")] public decimal? MarkImprovementPct { get; init; }
    [JsonPropertyName("login_count")] public long? LoginCount { get; init; }
    [JsonPropertyName("lifetime_logins")] public long? LifetimeLogins { get; init; }
    /// <summary>
    /// The JSON names say last_7 and last_30 while the properties say InLast7 and InLast30; the
    /// attributes fix the wire names, so renaming a property here leaves the payload unchanged.
    /// </summary>
    [JsonPropertyName("active_days_last_7")] public long? ActiveDaysInLast7 { get; init; }
    [JsonPropertyName("active_days_last_30")] public long? ActiveDaysInLast30 { get; init; }
    /// <summary>
    /// Starts as an empty EfficacyReads, so a payload without reads leaves Reads non-null with a
    /// null EngagedCount.
    /// </summary>
    [JsonPropertyName("reads")] public EfficacyReads Reads { get; init; } = new();
    [JsonPropertyName("articles_discovered")] public long? ArticlesDiscovered { get; init; }
    [JsonPropertyName("logically_reach")] public long? LogicallyReach { get; init; }
    [JsonPropertyName("subscribed_count")] public long? SubscribedCount { get; init; }
    [JsonPropertyName("topics_created")] public long? TopicsCreated { get; init; }
    [JsonPropertyName("topics_added")] public long? TopicsAdded { get; init; }
    /// <summary>
    /// A plain bool that is neither required nor nullable: a payload without this field
    /// deserializes to false, the same as an explicit false.
    /// </summary>
    [JsonPropertyName("named_place_defined")] public bool NamedPlaceDefined { get; init; }
    [JsonPropertyName("labels_created")] public long? LabelsCreated { get; init; }
    [JsonPropertyName("own_labels_assigned")] public long? OwnLabelsAssigned { get; init; }
}

/// <summary>Read counts of one reader; null where not recorded.</summary>
public sealed record EfficacyReads
{
    [JsonPropertyName("engaged_count")] public long? EngagedCount { get; init; }
}

/// <summary>
/// Summary totals over readers; every count is required and only the average score delta may be
/// null, so a summary without any score change still deserializes.
/// </summary>
public sealed record EfficacyOverviewRow
{
    [JsonPropertyName("readers")] public required long Readers { get; init; }
    [JsonPropertyName("active_readers")] public required long ActiveReaders { get; init; }
    [JsonPropertyName("delta_readers")] public required long DeltaReaders { get; init; }
    [JsonPropertyName("avg_score_delta")] public decimal? AvgScoreDelta { get; init; }
    [JsonPropertyName("improving")] public required long Improving { get; init; }
    [JsonPropertyName("declining")] public required long Declining { get; init; }
}
