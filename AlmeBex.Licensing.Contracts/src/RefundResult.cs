/*
 * Holds the self-serve refund outcome, read from snake_case JSON into init-only properties through
 * the JsonPropertyName mappings. A key missing from the payload leaves its property at its
 * initializer or type default.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// <c>SupabaseLicensing.submit_refund_request</c> — the self-serve refund
/// outcome. Mirrors the dict the Python wrapper returns, INCLUDING the
/// human-readable <c>message</c> (the client shows it verbatim); every other
/// field is output-only.
/// </summary>
public sealed record RefundResult
{
    [JsonPropertyName("refunded")]
    public bool Refunded { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("retryable")]
    public bool Retryable { get; init; }

    /// <summary>
    /// Message has no initializer, so a payload without a message key leaves it null, unlike the
    /// string fields that start empty.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("refund_id")]
    public string RefundId { get; init; } = "";

    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    /// <summary>
    /// Defaults to "SGD", so an absent currency key never reads as empty.
    /// </summary>
    [JsonPropertyName("currency")]
    public string Currency { get; init; } = "SGD";

    [JsonPropertyName("outcome")]
    public string Outcome { get; init; } = "";

    [JsonPropertyName("licence")]
    public string Licence { get; init; } = "";

    /// <summary>
    /// Nullable so that an absent or null key stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("subscription_cancelled")]
    public bool? SubscriptionCancelled { get; init; }

    /// <summary>
    /// Recorded and Emailed both start true, so a payload that omits either key reads as true for
    /// that step.
    /// </summary>
    [JsonPropertyName("recorded")]
    public bool Recorded { get; init; } = true;

    [JsonPropertyName("credit_note")]
    public string CreditNote { get; init; } = "";

    [JsonPropertyName("xero_error")]
    public string XeroError { get; init; } = "";

    [JsonPropertyName("emailed")]
    public bool Emailed { get; init; } = true;

    [JsonPropertyName("problems")]
    public List<string>? Problems { get; init; }
}
