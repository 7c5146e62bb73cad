using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// Machine-pinned slice of the 7-day self-serve refund status, embedded in
/// the activate / refresh / status responses. Mirrors the dict
/// <c>_auto_refund_eligibility</c> returns.
/// </summary>
public sealed record AutoRefundEligibility(
    [property: JsonPropertyName("eligible")] bool Eligible,
    [property: JsonPropertyName("eligible_until")] string? EligibleUntil,
    [property: JsonPropertyName("days_remaining")] int? DaysRemaining,
    [property: JsonPropertyName("amount")] decimal? Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("xero_invoice_number")] string? XeroInvoiceNumber);
