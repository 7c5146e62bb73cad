/*
 * Defines the paywall telemetry payloads: a shown event and a purchase-result event. Show turns
 * its enum and nullable arguments into strings, so the shown event holds only text, numbers and
 * flags. The result event keeps its action and outcome as plain ints. The string constants and
 * ProductIdOrDefault supply fixed text for these fields.
 */
using AlmeBex.Core.Store;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// Show records a store state by its member name, so renaming a member changes the recorded text.
/// </summary>
public enum PaywallStoreState
{
    Available,
    Unavailable,
}

public enum PaywallPurchaseAction
{
    Subscribe,
    Restore,
}

/// <summary>
/// Declared order fixes the numbers: None 0, Completed 1, Cancelled 2, Failed 3. Reordering members
/// changes what an int Outcome field means.
/// </summary>
public enum PaywallPurchaseOutcome
{
    None,
    Completed,
    Cancelled,
    Failed,
}

/// <summary>The values the paywall's shown and purchase events carry.</summary>
public static class PaywallMuseTelemetry
{
    public const string Free = "free";
    public const string Apple = "apple";
    public const string Continuity = "continuity";
    public const string CloudLinkOk = "ok";
    public const string CloudLinkSkippedSignedOut = "skipped_signed_out";
    public const string CloudLinkNone = "none";

    /// <summary>
    /// A null, empty or whitespace-only id becomes "unknown", so the field is never blank; any
    /// other id passes through unchanged.
    /// </summary>
    public static string ProductIdOrDefault(string? productId) =>
        string.IsNullOrWhiteSpace(productId) ? "unknown" : productId;

    /// <summary>
    /// Severity accepts any enum and is recorded by its member name. A null suppression becomes an
    /// empty string, so it stays distinct from PaywallSuppression.None, which is recorded as
    /// "None".
    /// </summary>
    public static PaywallShownEvent Show(
        string tier,
        string appStore,
        PaywallStoreState storeState,
        int productCount,
        bool plansShown,
        Enum severity,
        int trialDaysLeft,
        int previewDaysLeft,
        bool introOffer,
        PaywallSuppression? suppression,
        string source,
        bool needsCloudLink,
        string reason) =>
        new()
        {
            Tier = tier,
            AppStore = appStore,
            StoreState = storeState.ToString(),
            ProductCount = productCount,
            PlansShown = plansShown,
            Severity = severity.ToString(),
            TrialDaysLeft = trialDaysLeft,
            PreviewDaysLeft = previewDaysLeft,
            IntroOffer = introOffer,
            Suppression = suppression?.ToString() ?? string.Empty,
            Source = source,
            NeedsCloudLink = needsCloudLink,
            Reason = reason,
        };
}

/// <summary>The paywall became visible.</summary>
public sealed class PaywallShownEvent
{
    public string Tier { get; init; } = string.Empty;
    public string AppStore { get; init; } = string.Empty;
    public string StoreState { get; init; } = string.Empty;
    public int ProductCount { get; init; }
    public bool PlansShown { get; init; }
    public string Severity { get; init; } = string.Empty;
    public int TrialDaysLeft { get; init; }
    public int PreviewDaysLeft { get; init; }
    public bool IntroOffer { get; init; }
    public string Suppression { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public bool NeedsCloudLink { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>A purchase or restore on the paywall ended.</summary>
public sealed class PaywallPurchaseResultEvent
{
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// Holds the action's enum number, not its name: Subscribe is 0 and Restore is 1, by their
    /// declared order.
    /// </summary>
    public int Action { get; init; }
    public int Outcome { get; init; }
    public string ProductId { get; init; } = string.Empty;
    public string AppStore { get; init; } = string.Empty;
    public string CloudLinkOutcome { get; init; } = string.Empty;
    public string LinkFailure { get; init; } = string.Empty;
}
