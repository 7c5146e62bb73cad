/*
 * Immutable record that System.Text.Json maps from snake_case JSON describing one discount code,
 * holding its limits, validity window, linked email list and linked expiry offer code.
 * DurationLabel is the only computed property.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record DiscountCodeRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("code")]
    public string Code { get; init; }

    [JsonPropertyName("percent")]
    public int Percent { get; init; }

    [JsonPropertyName("duration")]
    public string Duration { get; init; }

    [JsonPropertyName("duration_days")]
    public int? DurationDays { get; init; }

    /// <summary>
    /// Matches Duration case-sensitively, so only "forever" and "repeating" get their own labels;
    /// any other value, including null or "Forever", falls to "Once". For "repeating" with
    /// DurationDays 30 the label is "30 days", and a null DurationDays shows "0 days".
    /// </summary>
    public string DurationLabel => Duration switch
    {
        "forever" => "Forever",
        "repeating" => $"{DurationDays ?? 0} days",
        _ => "Once",
    };

    [JsonPropertyName("applies_to_tier")]
    public string? AppliesToTier { get; init; }

    [JsonPropertyName("email_list_id")]
    public Guid? EmailListId { get; init; }

    [JsonPropertyName("email_list_name")]
    public string? EmailListName { get; init; }

    [JsonPropertyName("require_card")]
    public bool RequireCard { get; init; }

    [JsonPropertyName("requires_active_comp")]
    public bool RequiresActiveComp { get; init; }

    /// <summary>
    /// The id and the code string of the linked offer arrive as separate fields, and nothing in
    /// this record checks that they match.
    /// </summary>
    [JsonPropertyName("expiry_offer_code_id")]
    public Guid? ExpiryOfferCodeId { get; init; }

    [JsonPropertyName("expiry_offer_code")]
    public string? ExpiryOfferCode { get; init; }

    [JsonPropertyName("valid_from")]
    public DateTimeOffset ValidFrom { get; init; }

    [JsonPropertyName("valid_until")]
    public DateTimeOffset? ValidUntil { get; init; }

    [JsonPropertyName("max_redemptions")]
    public int? MaxRedemptions { get; init; }

    [JsonPropertyName("redeemed_count")]
    public int RedeemedCount { get; init; }

    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("notes")]
    public string? Notes { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }
}
