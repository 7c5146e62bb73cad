namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// UX metadata for a failed AI enrichment request. <c>enrichment_jobs.error_message</c>
/// stays a free-text debug string, so limit/cap data can't ride on it — this is the
/// side-channel.
/// <para>
/// The <c>model-enrichment</c> edge function emits this as a structured body on a
/// billing-class cap 402. The subscription class has no user-facing cap — AI is
/// included and any failure there is bookkeeping/capability, not a user limit — so
/// it never produces this.
/// </para>
/// </summary>
/// <param name="Kind">What kind of limit was hit (drives the affordance).</param>
/// <param name="CapUsd">The family's monthly USD cap, if known.</param>
/// <param name="ResetsAt">When the cap window resets, if known.</param>
/// <param name="BillingClass">"subscription" | "billing" — recorded for diagnostics; both produce a cap refusal.</param>
public sealed record AiLimitDetails(
    AiLimitKind Kind,
    decimal? CapUsd = null,
    DateTimeOffset? ResetsAt = null,
    string? BillingClass = null)
{
    /// <summary>Sentinel — not an AI-limit failure.</summary>
    public static AiLimitDetails None { get; } = new(AiLimitKind.None);

    /// <summary>Whether this is a monthly-spend-cap refusal (shows the cap [+ reset], not a count).</summary>
    public bool IsMonthlySpendCap => Kind == AiLimitKind.MonthlySpendCap;

    /// <summary>Reason constant the edge function puts in a monthly-cap refusal body.</summary>
    public const string MonthlySpendReason = "family_monthly_spend";
}

/// <summary>Which AI limit a refusal names.</summary>
public enum AiLimitKind
{
    None,
    MonthlySpendCap,
}
