/*
 * Carries one ledger transaction, read from snake_case JSON into init-only properties. String
 * properties have no initializer and stay null when their key is absent. Nullable value types keep
 * a missing figure apart from zero.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One row of the super-admin Transactions ledger, newest first. Mirrors the
/// dict <c>licensing_admin.list_family_transactions</c> builds across all
/// families.
/// </summary>
public sealed record TransactionRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>
    /// Nullable, so a transaction with no family reads as null rather than an empty Guid.
    /// </summary>
    [JsonPropertyName("family_id")]
    public Guid? FamilyId { get; init; }

    [JsonPropertyName("family_name")]
    public string FamilyName { get; init; }

    [JsonPropertyName("country")]
    public string Country { get; init; }

    [JsonPropertyName("purchaser_email")]
    public string PurchaserEmail { get; init; }

    [JsonPropertyName("purchaser_name")]
    public string PurchaserName { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; }

    [JsonPropertyName("source")]
    public string Source { get; init; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    [JsonPropertyName("currency")]
    public string Currency { get; init; }

    /// <summary>
    /// Nullable alongside Amount, which is in Currency, so a row without an SGD figure reads as
    /// null rather than 0.
    /// </summary>
    [JsonPropertyName("amount_sgd")]
    public decimal? AmountSgd { get; init; }

    [JsonPropertyName("fx_source")]
    public string FxSource { get; init; }

    /// <summary>
    /// Null means no fee was given, which is distinct from a fee of 0.
    /// </summary>
    [JsonPropertyName("fee")]
    public decimal? Fee { get; init; }

    [JsonPropertyName("fee_status")]
    public string FeeStatus { get; init; }

    /// <summary>
    /// Not nullable, so a missing key leaves default(DateTimeOffset) rather than null.
    /// </summary>
    [JsonPropertyName("occurred_at")]
    public DateTimeOffset OccurredAt { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; }

    [JsonPropertyName("tier")]
    public string Tier { get; init; }

    [JsonPropertyName("payment_intent_id")]
    public string PaymentIntentId { get; init; }

    [JsonPropertyName("subscription_id")]
    public string SubscriptionId { get; init; }

    [JsonPropertyName("refund_id")]
    public string RefundId { get; init; }

    [JsonPropertyName("xero_invoice_number")]
    public string XeroInvoiceNumber { get; init; }

    [JsonPropertyName("xero_credit_note_number")]
    public string XeroCreditNoteNumber { get; init; }

    /// <summary>
    /// A missing key reads as false.
    /// </summary>
    [JsonPropertyName("refundable")]
    public bool Refundable { get; init; }
}
