using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One row of the super-admin Refunds view — a <c>subscription_refund_requests</c>
/// attempt with the family name resolved, newest first. Mirrors the dict
/// <c>licensing_admin.list_all_refund_rows</c> builds in
/// <c>licensing_admin.py</c>.
/// </summary>
public sealed record SubscriptionRefundRow
{
    [JsonPropertyName("refund_row_id")]
    public Guid RefundRowId { get; init; }

    [JsonPropertyName("family_id")]
    public Guid FamilyId { get; init; }

    [JsonPropertyName("family_name")]
    public string FamilyName { get; init; }

    /// <summary>
    /// Read as decimal, which avoids binary floating-point rounding; a JSON null here throws.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    [JsonPropertyName("currency")]
    public string Currency { get; init; }

    [JsonPropertyName("outcome")]
    public string Outcome { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; }

    [JsonPropertyName("refund_id")]
    public string RefundId { get; init; }

    /// <summary>
    /// Nullable, unlike RequestedAt, so a row with JSON null here still deserializes.
    /// </summary>
    [JsonPropertyName("refunded_at")]
    public DateTimeOffset? RefundedAt { get; init; }

    [JsonPropertyName("xero_credit_note_number")]
    public string XeroCreditNoteNumber { get; init; }

    [JsonPropertyName("xero_error")]
    public string XeroError { get; init; }

    /// <summary>
    /// A JSON null here throws during deserialization; an absent key leaves
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("requested_at")]
    public DateTimeOffset RequestedAt { get; init; }
}
