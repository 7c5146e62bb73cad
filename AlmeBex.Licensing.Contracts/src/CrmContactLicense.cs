/*
 * Maps one contact's license grant from snake_case JSON into an immutable record. Tier, status,
 * subscription status, billing currency and source are required, so System.Text.Json rejects a
 * payload that leaves any of them out. The period dates, cancel flag, amount and external customer
 * and subscription ids may be absent or null.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>Most-recent license_grant row associated with the contact's user_id.</summary>
public sealed record CrmContactLicense
{
    [JsonPropertyName("tier")]                    public required string Tier { get; init; }
    [JsonPropertyName("status")]                  public required string Status { get; init; }
    [JsonPropertyName("subscription_status")]     public required string SubscriptionStatus { get; init; }
    [JsonPropertyName("valid_from")]              public DateTimeOffset? ValidFrom { get; init; }
    [JsonPropertyName("valid_until")]             public DateTimeOffset? ValidUntil { get; init; }
    [JsonPropertyName("trial_end")]               public DateTimeOffset? TrialEnd { get; init; }
    [JsonPropertyName("cancel_at_period_end")]    public bool? CancelAtPeriodEnd { get; init; }
    [JsonPropertyName("billing_currency")]        public required string BillingCurrency { get; init; }
    /// <summary>
    /// A nullable decimal keeps the money amount exact and can still say that no amount was sent.
    /// </summary>
    [JsonPropertyName("billing_amount")]          public decimal? BillingAmount { get; init; }
    [JsonPropertyName("airwallex_customer_id")]   public string? AirwallexCustomerId { get; init; }
    [JsonPropertyName("airwallex_subscription_id")] public string? AirwallexSubscriptionId { get; init; }
    [JsonPropertyName("source")]                  public required string Source { get; init; }
}
