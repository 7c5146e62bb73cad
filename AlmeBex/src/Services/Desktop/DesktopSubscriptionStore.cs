// Stands in for the App Store (StoreKit), which a desktop build cannot reach: it offers no plans, no
// trial and no purchase, and the account owns nothing there, so the store always answers unpaid.
using Microsoft.UI.Xaml;
using AlmeBex.Core.Store;

namespace AlmeBex.Services.Desktop;

public sealed class DesktopSubscriptionStore : IAppleSubscriptionStore
{
    public event EventHandler<ApplePurchaseResult>? TransactionObserved;

    public Task<IReadOnlyList<AppleSubscriptionProduct>> LoadProductsAsync() => Task.FromResult<IReadOnlyList<AppleSubscriptionProduct>>([]);

    public Task<ApplePurchaseResult> PurchaseAsync(string productId) =>
        Task.FromResult(new ApplePurchaseResult(ApplePurchaseOutcome.Unavailable, ErrorMessage: "The App Store is not available on this computer."));

    public Task<IReadOnlyList<ApplePurchaseResult>> CurrentEntitlementsAsync() => Task.FromResult<IReadOnlyList<ApplePurchaseResult>>([]);

    public Task RefreshInAppTrialOfferAsync(XamlRoot? xamlRoot) => Task.CompletedTask;

    public InAppTrialOffer? DisplayedInAppTrialOffer => null;

    public bool IsUndecided => false;

    public InAppTrialOffer? PendingUnavailableTrialOffer => null;
}
