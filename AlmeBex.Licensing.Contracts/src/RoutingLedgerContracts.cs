using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One row of the transactions ledger's totals: per currency, its charges,
/// refunds, fees and their SGD equivalents.
/// </summary>
public sealed record TransactionTotalsRow
{
    /// <summary>
    /// The row's currency. Null on the grand total row.
    /// </summary>
    [JsonPropertyName("currency")]
    public required string? Currency { get; init; }

    /// <summary>
    /// A count, not an amount, so it is never null, even on the grand-total row.
    /// </summary>
    [JsonPropertyName("txn_count")]
    public required long TxnCount { get; init; }

    /// <summary>
    /// Nullable but required: the key must be present in the JSON, null or not, and a missing key
    /// makes deserialization throw. The SGD totals below are never null, so only these
    /// native-currency amounts need a null check.
    /// </summary>
    [JsonPropertyName("charges")]
    public required decimal? Charges { get; init; }

    [JsonPropertyName("refunds")]
    public required decimal? Refunds { get; init; }

    [JsonPropertyName("net")]
    public required decimal? Net { get; init; }

    [JsonPropertyName("fees")]
    public required decimal? Fees { get; init; }

    [JsonPropertyName("net_after_fees")]
    public required decimal? NetAfterFees { get; init; }

    /// <summary>The row's charges in SGD.</summary>
    [JsonPropertyName("charges_sgd")]
    public required decimal ChargesSgd { get; init; }

    /// <summary>The row's refunds in SGD.</summary>
    [JsonPropertyName("refunds_sgd")]
    public required decimal RefundsSgd { get; init; }

    /// <summary>SGD left of the row's charges after its refunds.</summary>
    [JsonPropertyName("net_sgd")]
    public required decimal NetSgd { get; init; }

    /// <summary>The row's fees in SGD.</summary>
    [JsonPropertyName("fees_sgd")]
    public required decimal FeesSgd { get; init; }

    /// <summary>
    /// <see cref="NetSgd"/> less <see cref="FeesSgd"/>.
    /// </summary>
    [JsonPropertyName("net_after_fees_sgd")]
    public required decimal NetAfterFeesSgd { get; init; }

    /// <summary>
    /// Transactions in the row whose FX was not yet settled when these were totalled.
    /// </summary>
    [JsonPropertyName("unconverted")]
    public required long Unconverted { get; init; }

    /// <summary>
    /// Transactions in the row with no fee known for them.
    /// </summary>
    [JsonPropertyName("fee_missing")]
    public required long FeeMissing { get; init; }

    /// <summary>
    /// Transactions in the row whose fee is not stamped yet.
    /// </summary>
    [JsonPropertyName("fee_pending")]
    public required long FeePending { get; init; }

    /// <summary>True when this row is the grand-total row (currency null).</summary>
    [JsonIgnore]
    public bool IsGrandTotal => Currency is null;
}

/// <summary>
/// Transaction-list sort orders.
/// </summary>
public static class TransactionSorts
{
    /// <summary>Purchase date, newest first.</summary>
    public const string NewestFirst = "occurred_desc";
    /// <summary>
    /// The string values are what clients send and receive: renaming a constant is harmless, but
    /// changing its value changes the wire format. Any new order must also be added to All, or no
    /// list built from it shows it.
    /// </summary>
    public const string OldestFirst = "occurred_asc";
    /// <summary>Largest charged amount first.</summary>
    public const string LargestFirst = "amount_desc";
    public const string SmallestFirst = "amount_asc";
    public const string FamilyAZ = "family_asc";
    public const string FamilyZA = "family_desc";
    /// <summary>The country purchased in.</summary>
    public const string CountryAZ = "country_asc";
    public const string PurchaserAZ = "purchaser_asc";
    public const string EmailAZ = "email_asc";

    /// <summary>
    /// Every sort order, with its label.
    /// </summary>
    public static readonly (string Value, string Label)[] All =
    [
        (NewestFirst, "Purchase date – newest first"),
        (OldestFirst, "Purchase date – oldest first"),
        (LargestFirst, "Amount – highest first"),
        (SmallestFirst, "Amount – lowest first"),
        (FamilyAZ, "Product family – A–Z"),
        (FamilyZA, "Product family – Z–A"),
        (CountryAZ, "Purchased in – A–Z"),
        (PurchaserAZ, "Purchaser name – A–Z"),
        (EmailAZ, "Purchaser email – A–Z"),
    ];
}

/// <summary>
/// The outcome of an FX reconciliation of unconverted transactions.
/// </summary>
public sealed record FxReconcileResult
{
    /// <summary>Every transaction was reconciled.</summary>
    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    /// <summary>
    /// Transactions still unconverted when the request was made.
    /// </summary>
    [JsonPropertyName("pending")]
    public required int Pending { get; init; }

    /// <summary>Transactions this request reconciled.</summary>
    [JsonPropertyName("reconciled")]
    public required int Reconciled { get; init; }

    /// <summary>
    /// What could not be reconciled, each with the reason.
    /// </summary>
    [JsonPropertyName("unresolved")]
    public required List<FxUnresolved> Unresolved { get; init; }
}

/// <summary>
/// Shared by the FX, payment-intent and fee results, so any change here alters all three JSON
/// payloads.
/// </summary>
public sealed record FxUnresolved
{
    /// <summary>
    /// System.Text.Json writes a Guid as a plain string in the standard hyphenated form.
    /// </summary>
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("why")]
    public required string Why { get; init; }
}

/// <summary>
/// Number of transactions per country.
/// </summary>
public sealed record TransactionCountryRow
{
    /// <summary>
    /// Null is a valid value here, so code reading these rows must not assume every row names a
    /// country.
    /// </summary>
    [JsonPropertyName("country")]
    public required string? Country { get; init; }

    /// <summary>
    /// Kept as long, like the totals row's count, so the two can be compared without a cast.
    /// </summary>
    [JsonPropertyName("txn_count")]
    public required long TxnCount { get; init; }
}

/// <summary>
/// The outcome of reconciling transactions against their payment intents.
/// </summary>
public sealed record IntentReconcileResult
{
    /// <summary>
    /// Every transaction in the request was resolved.
    /// </summary>
    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    /// <summary>
    /// Transactions pending when the request was made.
    /// </summary>
    [JsonPropertyName("pending")]
    public required int Pending { get; init; }

    /// <summary>Transactions this request resolved.</summary>
    [JsonPropertyName("resolved")]
    public required int Resolved { get; init; }

    /// <summary>
    /// What is still waiting after the request, each with the reason.
    /// </summary>
    [JsonPropertyName("unresolved")]
    public required List<FxUnresolved> Unresolved { get; init; }
}

/// <summary>
/// The outcome of stamping transactions with their fees.
/// </summary>
public sealed record FeeReconcileResult
{
    /// <summary>Every transaction in the request has its fee stamped.</summary>
    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    /// <summary>
    /// Transactions whose fees were unstamped when the request was made.
    /// </summary>
    [JsonPropertyName("pending")]
    public required int Pending { get; init; }

    /// <summary>Transactions whose fees this request stamped.</summary>
    [JsonPropertyName("stamped")]
    public required int Stamped { get; init; }

    /// <summary>
    /// What could not be stamped, each with the reason.
    /// </summary>
    [JsonPropertyName("unresolved")]
    public required List<FxUnresolved> Unresolved { get; init; }
}

/// <summary>
/// One transaction that needs attention, for the Transactions page's attention list.
/// </summary>
public sealed record TransactionAttentionRow
{
    /// <summary>
    /// Why the transaction needs attention.
    /// </summary>
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("severity")]
    public required string Severity { get; init; }

    /// <summary>
    /// The transaction's own timestamp.
    /// </summary>
    [JsonPropertyName("occurred_at")]
    public required DateTimeOffset? OccurredAt { get; init; }

    [JsonPropertyName("family_name")]
    public required string? FamilyName { get; init; }

    [JsonPropertyName("reference")]
    public required string? Reference { get; init; }

    [JsonPropertyName("detail")]
    public required string? Detail { get; init; }
}

/// <summary>The refund watcher's result.</summary>
public sealed record RefundWatcherResult
{
    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    /// <summary>
    /// Whether the run committed its results.
    /// </summary>
    [JsonPropertyName("commit")]
    public required bool Commit { get; init; }

    /// <summary>Credits settled.</summary>
    [JsonPropertyName("settled")]
    public required int Settled { get; init; }

    /// <summary>Credits released.</summary>
    [JsonPropertyName("released")]
    public required int Released { get; init; }

    /// <summary>Credits still pending.</summary>
    [JsonPropertyName("stillPending")]
    public required int StillPending { get; init; }

    [JsonPropertyName("reversals")]
    public required int Reversals { get; init; }

    /// <summary>Every credit fetched.</summary>
    [JsonPropertyName("pulled")]
    public required int Pulled { get; init; }

    /// <summary>Credits with no sale attached.</summary>
    [JsonPropertyName("unattributed")]
    public required int Unattributed { get; init; }

    /// <summary>
    /// Like every required member, the key must be present when deserializing. A run with no
    /// problems still has to send Problems, for example as an empty array.
    /// </summary>
    [JsonPropertyName("attention")]
    public required bool Attention { get; init; }

    [JsonPropertyName("problems")]
    public required List<string> Problems { get; init; }
}
