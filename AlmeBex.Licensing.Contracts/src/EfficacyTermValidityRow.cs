#nullable enable

using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One pupil-term comparison row returned from admin grading-efficacy validity screen.
/// </summary>
public sealed record EfficacyTermValidityRow
{
    [JsonPropertyName("user_id")]
    public Guid UserId { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("family_id")]
    public Guid FamilyId { get; init; }

    [JsonPropertyName("family_name")]
    public string? FamilyName { get; init; }

    /// <summary>
    /// Declared non-nullable, but the null! default remains if the JSON omits language, since
    /// nothing marks it required; the same holds for TermLabel.
    /// </summary>
    [JsonPropertyName("language")]
    public string Language { get; init; } = null!;

    /// <summary>
    /// Previous-term fields are all nullable, unlike TermDate and ReportMonth, so a row can carry a
    /// current term with no previous values.
    /// </summary>
    [JsonPropertyName("prev_term_label")]
    public string? PrevTermLabel { get; init; }

    [JsonPropertyName("prev_term_date")]
    public DateOnly? PrevTermDate { get; init; }

    [JsonPropertyName("prev_report_month")]
    public DateOnly? PrevReportMonth { get; init; }

    [JsonPropertyName("prev_mark_pct")]
    public decimal? PrevMarkPct { get; init; }

    [JsonPropertyName("prev_is_baseline")]
    public bool? PrevIsBaseline { get; init; }

    [JsonPropertyName("term_label")]
    public string TermLabel { get; init; } = null!;

    [JsonPropertyName("term_date")]
    public DateOnly TermDate { get; init; }

    [JsonPropertyName("report_month")]
    public DateOnly ReportMonth { get; init; }

    [JsonPropertyName("course_level")]
    public string? CourseLevel { get; init; }

    [JsonPropertyName("school_level")]
    public string? SchoolLevel { get; init; }

    [JsonPropertyName("mark_pct")]
    public decimal? MarkPct { get; init; }

    [JsonPropertyName("is_baseline")]
    public bool IsBaseline { get; init; }

    [JsonPropertyName("mark_gain")]
    public decimal? MarkGain { get; init; }

    /// <summary>
    /// Declared individual (1:1) tuition hours since previous completed measurement.
    /// </summary>
    [JsonPropertyName("tuition_individual_hours")]
    public double? TuitionIndividualHours { get; init; }

    /// <summary>
    /// Declared group lesson hours since previous completed measurement.
    /// </summary>
    [JsonPropertyName("tuition_group_hours")]
    public double? TuitionGroupHours { get; init; }

    /// <summary>
    /// In-app solo baseline: mean score_pct of sessions before the previous completed measurement's month.
    /// </summary>
    [JsonPropertyName("prev_in_app_avg_pct")]
    public decimal? PrevInAppAvgPct { get; init; }

    [JsonPropertyName("prev_in_app_sessions")]
    public long PrevInAppSessions { get; init; }

    /// <summary>
    /// Mean score_pct of sessions up to and including the current measurement's report month.
    /// </summary>
    [JsonPropertyName("in_app_avg_pct")]
    public decimal? InAppAvgPct { get; init; }

    /// <summary>
    /// Example: in_app_avg_pct 72.5 and prev_in_app_avg_pct 64.0 give in_app_gain 8.5 points; if
    /// either average is null, the gain is null.
    /// </summary>
    [JsonPropertyName("in_app_sessions")]
    public long InAppSessions { get; init; }

    /// <summary>
    /// in_app_avg_pct minus prev_in_app_avg_pct (percentage points); null when either side lacks enough data.
    /// </summary>
    [JsonPropertyName("in_app_gain")]
    public decimal? InAppGain { get; init; }

    /// <summary>
    /// Mean score_pct strictly between the previous and current measurement report months (exclusive bounds).
    /// </summary>
    [JsonPropertyName("in_app_avg_between_pct")]
    public decimal? InAppAvgBetweenPct { get; init; }

    /// <summary>
    /// Counts only the exclusive window: with report months three apart, sessions from the two
    /// months in between count, and sessions in either report month do not.
    /// </summary>
    [JsonPropertyName("in_app_sessions_between")]
    public long InAppSessionsBetween { get; init; }
}
