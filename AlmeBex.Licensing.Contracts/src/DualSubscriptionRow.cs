/*
 * Immutable record that System.Text.Json maps from snake_case JSON, describing one family's tier
 * and governing source alongside an optional subscription status and Apple purchase details. Its
 * single computed flag combines two of these fields.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record DualSubscriptionRow
{
    [JsonPropertyName("family_id")]
    public Guid FamilyId { get; init; }

    [JsonPropertyName("family_name")]
    public string FamilyName { get; init; }

    [JsonPropertyName("fm_email")]
    public string FamilyManagerEmail { get; init; }

    [JsonPropertyName("tier")]
    public string Tier { get; init; }

    [JsonPropertyName("governing_source")]
    public string GoverningSource { get; init; }

    [JsonPropertyName("valid_until")]
    public DateTimeOffset? ValidUntil { get; init; }

    [JsonPropertyName("subscription_status")]
    public string? SubscriptionStatus { get; init; }

    [JsonPropertyName("airwallex_subscription_id")]
    public string? AirwallexSubscriptionId { get; init; }

    [JsonPropertyName("apple_original_transaction_id")]
    public string? AppleOriginalTransactionId { get; init; }

    [JsonPropertyName("apple_product_id")]
    public string? AppleProductId { get; init; }

    [JsonPropertyName("apple_environment")]
    public string? AppleEnvironment { get; init; }

    /// <summary>
    /// True only when both SubscriptionStatus and AppleOriginalTransactionId are non-empty, and
    /// whitespace counts as non-empty. A status of "active" with no Apple transaction id gives
    /// false, and AirwallexSubscriptionId plays no part in the result.
    /// </summary>
    public bool IsRealDoubleCharge =>
        !string.IsNullOrEmpty(SubscriptionStatus) &&
        !string.IsNullOrEmpty(AppleOriginalTransactionId);
}
