/*
 * Immutable records hold the store's trial and paywall data. The JSON attributes give the trial
 * offer and the trial-start result lower-case and snake_case wire names, such as "valid_until".
 * PaywallState and TrialEndingNotice carry no JSON names.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Core.Store;

public sealed record InAppTrialOffer
{
    /// <summary>
    /// Shared fallback with every flag off and zero days; since properties are init-only, callers
    /// derive variants with `with` instead of changing this instance.
    /// </summary>
    public static InAppTrialOffer Unavailable { get; } = new()
    {
        Enabled = false,
        Days = 0,
        Eligible = false,
        Reason = "unavailable"
    };

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("eligible")]
    public bool Eligible { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

public sealed record InAppTrialResult
{
    /// <summary>
    /// Shared fallback for a start that did not happen; Tier and ValidUntil stay null and Days
    /// stays 0.
    /// </summary>
    public static InAppTrialResult Failed { get; } = new()
    {
        Started = false,
        Reason = "failed"
    };

    [JsonPropertyName("started")]
    public bool Started { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("tier")]
    public string? Tier { get; init; }

    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("valid_until")]
    public DateTimeOffset? ValidUntil { get; init; }
}

public sealed record PaywallState
{
    public required PaywallSuppression Suppression { get; init; }
    public required bool CanPurchase { get; init; }
    public required bool CanRestore { get; init; }
    public string? ExistingTier { get; init; }
    public DateTimeOffset? ExistingValidUntil { get; init; }
}

public sealed record TrialEndingNotice(DateTimeOffset EndsAt, TrialConversionRoute Route)
{
    /// <summary>
    /// True for any route other than None, so a notice can still carry a title and message without
    /// offering an action.
    /// </summary>
    public bool HasAction => Route is not TrialConversionRoute.None;

    /// <summary>The banner's heading and text.</summary>
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
}
