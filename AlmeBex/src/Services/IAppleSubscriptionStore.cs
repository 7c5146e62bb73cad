using Microsoft.UI.Xaml;
using AlmeBex.Core.Store;

namespace AlmeBex.Services;

/// <summary>
/// The App Store side of subscriptions: plans, purchases and restores, and the in-app trial
/// offer shown on the no-licence screen.
/// </summary>
public interface IAppleSubscriptionStore
{
    /// <summary>A transaction finished outside a purchase call (a renewal, a purchase on another device).</summary>
    event EventHandler<ApplePurchaseResult>? TransactionObserved;

    Task<IReadOnlyList<AppleSubscriptionProduct>> LoadProductsAsync();

    Task<ApplePurchaseResult> PurchaseAsync(string productId);

    /// <summary>The subscriptions the store currently grants this Apple account.</summary>
    Task<IReadOnlyList<ApplePurchaseResult>> CurrentEntitlementsAsync();

    /// <summary>Fetches the server's current in-app trial offer; a failure keeps the last one.</summary>
    Task RefreshInAppTrialOfferAsync(XamlRoot? xamlRoot);

    /// <summary>The in-app trial offer on screen; null when there is none.</summary>
    InAppTrialOffer? DisplayedInAppTrialOffer { get; }

    /// <summary>True while the reader hasn't yet chosen between registering and a trial.</summary>
    bool IsUndecided { get; }

    /// <summary>The offer that was on screen when it became unavailable.</summary>
    InAppTrialOffer? PendingUnavailableTrialOffer { get; }
}

public sealed record AppleSubscriptionProduct(
    string ProductId,
    string Title,
    string Description,
    string DisplayName,
    string DisplayPrice,
    string SubscriptionPeriodCaption,
    string? IntroductoryPriceDisplay = null,
    string? IntroductoryOfferCaption = null);

public enum ApplePurchaseOutcome
{
    Purchased,
    Cancelled,
    Pending,
    Unavailable,
    Failed,
}

public sealed partial record AppleTransaction(ulong Id, string ProductId);

public sealed record ApplePurchaseResult(ApplePurchaseOutcome Outcome, AppleTransaction? Transaction = null, string? ErrorMessage = null);
