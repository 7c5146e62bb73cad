/*
 * Records here mirror the JSON for one quarter's OSS VAT return: its readiness and blockers, its
 * prepared lines, the filed return and any correction rows. Each property is bound to a snake_case
 * wire name. Return lines arrive as a raw JsonElement and are only deserialized the first time
 * Lines is read, after which the list is cached on that instance. Totals are summed from the
 * cached lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record OptinRefusedRecipient
{
    [JsonPropertyName("user_id")]
    public Guid UserId { get; init; }

    [JsonPropertyName("who")]
    public string? Who { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

public sealed record OssReturnView
{
    /// <summary>
    /// Cache behind Lines. It stays null until Lines is first read, then holds the parsed list so
    /// later reads and both totals skip parsing.
    /// </summary>
    private List<OssReturnLine>? _lines;

    [JsonPropertyName("readiness")]
    public OssReadiness Readiness { get; init; } = new();

    /// <summary>The return's lines — present only when the quarter's return has
    /// been prepared; a not-yet-prepared quarter carries null/empty here.</summary>
    [JsonPropertyName("lines")]
    public JsonElement LinesRaw { get; init; }

    [JsonPropertyName("filed")]
    public OssFiledReturn? Filed { get; init; }

    [JsonPropertyName("corrections")]
    public List<OssCorrectionRow>? Corrections { get; init; }

    // Lines* are derived from LinesRaw and ignored on the wire, so a serializer
    // that walks getters can't emit them as a second `lines` property.
    [JsonIgnore]
    public IReadOnlyList<OssReturnLine> Lines =>
        _lines ??= LinesRaw.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? LinesRaw.Deserialize<List<OssReturnLine>>() ?? []
            : [];

    /// <summary>
    /// Sums the taxable amounts over Lines, counting a missing amount as 0. For example, lines of
    /// 100.00 and null total 100.00. When LinesRaw is undefined or JSON null, Lines is empty, so
    /// the total is 0.
    /// </summary>
    [JsonIgnore]
    public decimal TotalTaxableEur => Lines.Sum(l => l.TaxableEur ?? 0m);

    /// <summary>
    /// Same rule as the taxable total, applied to VAT amounts. Whichever total is read first
    /// triggers the one-time parse of Lines.
    /// </summary>
    [JsonIgnore]
    public decimal TotalVatEur => Lines.Sum(l => l.VatEur ?? 0m);
}

/// <summary>
/// Readiness flags and counts are taken as sent by the server; nothing here recomputes Ready or
/// NilReturn from the counts or blockers. Blockers stays null, not empty, when the JSON omits it.
/// </summary>
public sealed record OssReadiness
{
    [JsonPropertyName("year")]
    public int Year { get; init; }

    [JsonPropertyName("quarter")]
    public int Quarter { get; init; }

    [JsonPropertyName("period_start")]
    public DateOnly? PeriodStart { get; init; }

    [JsonPropertyName("period_end")]
    public DateOnly? PeriodEnd { get; init; }

    [JsonPropertyName("transactions_in_period")]
    public int TransactionsInPeriod { get; init; }

    [JsonPropertyName("eu_supplies")]
    public int EuSupplies { get; init; }

    [JsonPropertyName("ready")]
    public bool Ready { get; init; }

    [JsonPropertyName("nil_return")]
    public bool NilReturn { get; init; }

    [JsonPropertyName("blockers")]
    public List<OssBlocker>? Blockers { get; init; }
}

/// <summary>
/// One blocker on a quarter's OSS return, told apart by <see cref="Kind"/>.
/// Per-transaction blockers carry their payload in the per-transaction fields;
/// quarter-wide blockers carry the quarter bounds and an optional
/// <see cref="Detail"/>. A kind not known to this build is shown by
/// <see cref="Detail"/> when present, else by dumping <see cref="Context"/>.
/// </summary>
public sealed record OssBlocker
{
    /// <summary>
    /// Holds "undecided" only when the JSON has no kind property.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "undecided";

    [JsonPropertyName("transaction_id")]
    public Guid? TransactionId { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("declared")]
    public string? Declared { get; init; }

    [JsonPropertyName("payment_origin")]
    public string? PaymentOrigin { get; init; }

    [JsonPropertyName("member_state")]
    public string? MemberState { get; init; }

    [JsonPropertyName("assigned_to")]
    public string? AssignedTo { get; init; }

    [JsonPropertyName("evidence_says")]
    public string? EvidenceSays { get; init; }

    [JsonPropertyName("currency")]
    public string? Currency { get; init; }

    [JsonPropertyName("quarter_end")]
    public DateOnly? QuarterEnd { get; init; }

    // A verbatim server explanation, when one was given.
    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    // Every field that is set, as key/value pairs; not serialized.
    [JsonIgnore]
    public IEnumerable<KeyValuePair<string, string>> Context
    {
        // Built by an iterator, so it is re-evaluated on every enumeration and reflects the
        // current field values. Fields come out in declaration order from transaction id through
        // detail, and Kind is never included. Keys match the wire names, since a one-word nameof
        // lowered, such as "Status" becoming "status", equals the JSON name.
        get
        {
            // Guid.ToString() gives the hyphenated 36-character form.
            if (TransactionId is not null)
                yield return new("transaction_id", TransactionId.Value.ToString());

            if (Status is not null)
                yield return new(nameof(Status).ToLowerInvariant(), Status);

            if (Declared is not null)
                yield return new(nameof(Declared).ToLowerInvariant(), Declared);

            if (PaymentOrigin is not null)
                yield return new("payment_origin", PaymentOrigin);

            if (MemberState is not null)
                yield return new("member_state", MemberState);

            if (AssignedTo is not null)
                yield return new("assigned_to", AssignedTo);

            if (EvidenceSays is not null)
                yield return new("evidence_says", EvidenceSays);

            if (Currency is not null)
                yield return new(nameof(Currency).ToLowerInvariant(), Currency);

            // The "O" format renders a DateOnly as yyyy-MM-dd.
            if (QuarterEnd is not null)
                yield return new("quarter_end", QuarterEnd.Value.ToString("O"));

            if (Detail is not null)
                yield return new(nameof(Detail).ToLowerInvariant(), Detail);
        }
    }
}

/// <summary>
/// MemberState is an empty string when absent. The rate and amounts stay null when absent, and the
/// view's totals treat those nulls as zero.
/// </summary>
public sealed record OssReturnLine
{
    [JsonPropertyName("member_state")]
    public string MemberState { get; init; } = "";

    [JsonPropertyName("vat_rate")]
    public decimal? VatRate { get; init; }

    [JsonPropertyName("taxable_eur")]
    public decimal? TaxableEur { get; init; }

    [JsonPropertyName("vat_eur")]
    public decimal? VatEur { get; init; }

    [JsonPropertyName("supplies")]
    public int? Supplies { get; init; }
}

/// <summary>
/// Same layout as the view: lines stay raw on the wire and are parsed lazily into _lines.
/// </summary>
public sealed record OssFiledReturn
{
    /// <summary>
    /// Filled on the first read of Lines and reused after that.
    /// </summary>
    private List<OssReturnLine>? _lines;

    [JsonPropertyName("id")]
    public Guid? Id { get; init; }

    [JsonPropertyName("year")]
    public int Year { get; init; }

    [JsonPropertyName("quarter")]
    public int Quarter { get; init; }

    [JsonPropertyName("lines")]
    public JsonElement LinesRaw { get; init; }

    [JsonPropertyName("nil_return")]
    public bool NilReturn { get; init; }

    [JsonPropertyName("filed_at")]
    public DateTimeOffset? FiledAt { get; init; }

    [JsonPropertyName("filed_by")]
    public string? FiledBy { get; init; }

    [JsonPropertyName("reference")]
    public string? Reference { get; init; }

    [JsonPropertyName("note")]
    public string? Note { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// Parses LinesRaw once, as the view does. An undefined or null element yields an empty list,
    /// which is what a nil return with no lines would show.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<OssReturnLine> Lines =>
        _lines ??= LinesRaw.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? LinesRaw.Deserialize<List<OssReturnLine>>() ?? []
            : [];
}

/// <summary>
/// The filed, current and delta VAT amounts are carried as the server sent them. None is derived
/// from the others in this code.
/// </summary>
public sealed record OssCorrectionRow
{
    [JsonPropertyName("member_state")]
    public string MemberState { get; init; } = "";

    [JsonPropertyName("vat_rate")]
    public decimal? VatRate { get; init; }

    [JsonPropertyName("filed_vat_eur")]
    public decimal? FiledVatEur { get; init; }

    [JsonPropertyName("current_vat_eur")]
    public decimal? CurrentVatEur { get; init; }

    [JsonPropertyName("delta_vat_eur")]
    public decimal? DeltaVatEur { get; init; }
}
