using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>One row per referral-source value seen, for the analytics feed.</summary>
public sealed record ReferralSourceCountRow
{
    /// <summary>
    /// The JSON keys are pinned by JsonPropertyName, so renaming a property leaves the wire format
    /// unchanged. Changing a key string breaks readers of existing payloads.
    /// </summary>
    [JsonPropertyName("source")] public string Source { get; init; }
    [JsonPropertyName("families")] public long Families { get; init; }
    [JsonPropertyName("share")] public decimal Share { get; init; }
}

/// <summary>One row per family holding the "other" referral source.</summary>
public sealed record ReferralOtherRow
{
    [JsonPropertyName("family_id")] public Guid FamilyId { get; init; }
    /// <summary>Null when the family has no Xero_Contact yet (free reader, no subscription).</summary>
    [JsonPropertyName("family_name")] public string? FamilyName { get; init; }
    /// <summary>The free-text answer behind "other".</summary>
    [JsonPropertyName("detail")] public string Detail { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>Repeat-device trial-abuse report row, as returned by the
/// almebex_licensing.repeat_device_trial_abuse() SQL function. The signal
/// is a hardware device token reused across different families' trials --
/// surfaced for admin review, never auto-acted on (admin revokes through the
/// console if the pattern is abusive).</summary>
public sealed record RepeatDeviceTrialRow
{
    [JsonPropertyName("family_id")] public Guid FamilyId { get; init; }
    [JsonPropertyName("family_name")] public string? FamilyName { get; init; }
    [JsonPropertyName("fm_email")] public string? FmEmail { get; init; }
    [JsonPropertyName("granted_at")] public DateTimeOffset? GrantedAt { get; init; }
    [JsonPropertyName("tier")] public string? Tier { get; init; }
    [JsonPropertyName("device_token")] public string DeviceToken { get; init; }
    /// <summary>Distinct other families that already held a grant/redemption on the same device token.</summary>
    [JsonPropertyName("prior_families")] public int PriorFamilies { get; init; }
    [JsonPropertyName("prior_names")] public string[] PriorNames { get; init; }
}

/// <summary>Structured result of almebex_licensing.write_oss_event().</summary>
public sealed record OssWriteResult
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// Non-nullable without an initializer, so a payload lacking "reason" still deserializes, with
    /// Reason left null, unless the serializer options enforce nullable annotations. The same holds
    /// for the other non-nullable strings and arrays here.
    /// </summary>
    [JsonPropertyName("reason")] public string Reason { get; init; }
    /// <summary>The oss_event row's id.</summary>
    [JsonPropertyName("id")] public Guid? Id { get; init; }
}

/// <summary>Canonical referral source codes and their option label keys.
/// Every locale resolves <see cref="ReferralSourceOption.LabelKey"/> from
/// translations/*.json. The consent gate's DB half runs over its own hardcoded
/// copy of these codes -- keep the three in step (this file,
/// translations/en.json, machine.sql's BEFORE INSERT trigger).</summary>
public static class ReferralSources
{
    /// <summary>
    /// Kept as a constant so that All and any code checking for "other" use the same literal.
    /// </summary>
    public const string OtherCode = "other";

    /// <summary>
    /// RequiresDetail defaults to false, so only an option that passes true, which here is only
    /// "other", asks for a free-text detail.
    /// </summary>
    public sealed record ReferralSourceOption(string Code, string LabelKey, bool RequiresDetail = false);

    public static IReadOnlyList<ReferralSourceOption> All { get; } = new ReferralSourceOption[]
    {
        new("club_head_teacher", "referral_club_head_teacher"),
        new("thai_social_media", "referral_thai_social_media"),
        new("private_networking", "referral_private_networking"),
        new(OtherCode, "referral_other", RequiresDetail: true),
    };

    /// <summary>
    /// The upper length for that free-text detail, the value that later appears as
    /// ReferralOtherRow.Detail.
    /// </summary>
    public const int MaxDetailLength = 200;
}

/// <summary>One row of almebex_licensing.search_query_daily_sync.</summary>
public sealed record SearchQueryRow
{
    [JsonPropertyName("engine")] public string Engine { get; init; }
    [JsonPropertyName("query")] public string Query { get; init; }
    [JsonPropertyName("clicks")] public int Clicks { get; init; }
    [JsonPropertyName("impressions")] public int Impressions { get; init; }
    /// <summary>
    /// Null when the row carries no position.
    /// </summary>
    [JsonPropertyName("position")] public double? Position { get; init; }
    [JsonPropertyName("window_start")] public DateOnly? WindowStart { get; init; }
    [JsonPropertyName("window_end")] public DateOnly? WindowEnd { get; init; }
    [JsonPropertyName("captured_at")] public DateTimeOffset CapturedAt { get; init; }
}

/// <summary>One row of almebex_licensing.search_daily_sync.</summary>
public sealed record SearchDailyRow
{
    [JsonPropertyName("engine")] public string Engine { get; init; }
    /// <summary>
    /// A payload missing "day" leaves Day at default(DateOnly), 0001-01-01, rather than failing, so
    /// a date that early means the key was absent. System.Text.Json reads and writes DateOnly as
    /// "yyyy-MM-dd".
    /// </summary>
    [JsonPropertyName("day")] public DateOnly Day { get; init; }
    [JsonPropertyName("clicks")] public int Clicks { get; init; }
    [JsonPropertyName("impressions")] public int Impressions { get; init; }
    [JsonPropertyName("ctr")] public double? Ctr { get; init; }
    [JsonPropertyName("position")] public double? Position { get; init; }
    [JsonPropertyName("captured_at")] public DateTimeOffset CapturedAt { get; init; }
}

/// <summary>One row of almebex_licensing.eu_vat_rate_status. The
/// structured-log fallback (EuVatRateRefreshService) ships the same shape via
/// record_eu_vat_rate_sample; the row mapping lives in
/// AlmeBex.Licensing.Db.Features.MachineDataJobs.EuVatRateRow.</summary>
public sealed record EuVatRateStatusRow
{
    [JsonPropertyName("country")] public string Country { get; init; }
    /// <summary>
    /// Decimal holds a rate such as 0.21 exactly as sent, where a double would pick up binary
    /// rounding. Null means the row carries no rate.
    /// </summary>
    [JsonPropertyName("rate")] public decimal? Rate { get; init; }
    [JsonPropertyName("xero_tax_type")] public string XeroTaxType { get; init; }
    [JsonPropertyName("bookable")] public bool Bookable { get; init; }
    [JsonPropertyName("source")] public string Source { get; init; }
}

/// <summary>One row of almebex_licensing.location_evidence_review.
/// Identical shape under both keys since the EU pilot landed -- machine.sql's
/// location_evidence_totals returns the same columns for the eu_* variants.</summary>
public sealed record LocationEvidenceReviewRow
{
    [JsonPropertyName("id")] public Guid Id { get; init; }
    [JsonPropertyName("occurred_at")] public DateTimeOffset? OccurredAt { get; init; }
    [JsonPropertyName("kind")] public string Kind { get; init; }
    [JsonPropertyName("source")] public string Source { get; init; }
    [JsonPropertyName("currency")] public string Currency { get; init; }
    [JsonPropertyName("amount")] public decimal? Amount { get; init; }
    [JsonPropertyName("declared_country")] public string DeclaredCountry { get; init; }
    [JsonPropertyName("payment_origin_country")] public string PaymentOriginCountry { get; init; }
    [JsonPropertyName("card_issuer_name")] public string CardIssuerName { get; init; }
    [JsonPropertyName("payment_intent_id")] public string PaymentIntentId { get; init; }
}

/// <summary>
/// Each engine reports on its own, so one can fail while the other's rows are stored.
/// </summary>
public sealed record SearchSyncResult
{
    [JsonPropertyName("bing")] public SearchEngineSyncStatus Bing { get; init; }
    [JsonPropertyName("google")] public SearchEngineSyncStatus Google { get; init; }
}
