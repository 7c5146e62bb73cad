using System;
using System.Linq;
using System.Threading.Tasks;
#if __IOS__
using Foundation;
#endif
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
#if __IOS__
using UIKit;
#endif
using AlmeBex.Controls;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Billing;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Store;
using AlmeBex.Core.Telemetry;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;
using AlmeBex.Views;
using Velbelor.Telemetry;

namespace AlmeBex.Views;

/// <summary>
/// Paywall that sells and restores App Store subscriptions on iOS.
/// </summary>
public sealed partial class ApplePaywallView : UserControl
{
    private readonly IAppleSubscriptionStore _store;
    private readonly IAppleSubscriptionLinker _linker;
    private readonly IAuthService _auth;
    private readonly ILicenseService _license;
    private readonly Velbelor.Telemetry.IVelbelorTelemetry _telemetry;
    private readonly ILogger<ApplePaywallView> _logger;
    private bool _busy;

    /// <summary>
    /// Raised after any successful link from buy, restore or an observed transaction, so it can
    /// fire more than once per view.
    /// </summary>
    public event EventHandler? Entitled;

    public ApplePaywallView()
    {
        // Services are resolved from App.Services at construction, so the container must be built
        // before this view is created; GetRequiredService throws if a registration is missing.
        _store = global::AlmeBex.App.Services.GetRequiredService<IAppleSubscriptionStore>();
        _linker = global::AlmeBex.App.Services.GetRequiredService<IAppleSubscriptionLinker>();
        _auth = global::AlmeBex.App.Services.GetRequiredService<IAuthService>();
        _license = global::AlmeBex.App.Services.GetRequiredService<ILicenseService>();
        _telemetry = global::AlmeBex.App.Services.GetRequiredService<Velbelor.Telemetry.IVelbelorTelemetry>();
        _logger = global::AlmeBex.App.Services.GetRequiredService<ILogger<ApplePaywallView>>();

        InitializeComponent();

        _store.TransactionObserved += OnTransactionObserved;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            SetLoading(true);
            var plans = await _store.LoadProductsAsync();
            // An empty plan list does not stop the method; the current plan and telemetry still
            // run, and plansShown is reported as false.
            var productsLoaded = plans.Any();
            if (!productsLoaded)
            {
                ShowStatus("Subscriptions are available, but the plan list could not be loaded. Try again in a moment.");
            }
            else
            {
                // Price and period caption are joined with no separator, so any spacing comes from
                // SubscriptionPeriodCaption. A null intro price hides the offer line.
                ProductList.ItemsSource = plans.Select(p => new ProductCard(
                    ProductId: p.ProductId,
                    Title: p.Title,
                    Description: p.Description,
                    PriceCaption: $"{p.DisplayPrice}{p.SubscriptionPeriodCaption}",
                    IntroductoryOffer: p.IntroductoryPriceDisplay is null
                        ? string.Empty
                        : $"{p.IntroductoryPriceDisplay} - {p.IntroductoryOfferCaption}",
                    IntroVisibility: p.IntroductoryPriceDisplay is null ? Visibility.Collapsed : Visibility.Visible,
                    BuyCaption: $"Continue with {p.DisplayName}"));
                ShowStatus("Plans and renewal details are shown below.");
            }

            // Plan lookup runs only when signed in. Signed out, CurrentPlanText stays collapsed,
            // and only the first returned entry is shown.
            var user = _auth.IsAuthenticated
                ? await _license.GetAsync()
                : null;
            var currentPlan = user is { IsValid: true } ? user : null;
            CurrentPlanText.Visibility = currentPlan is null ? Visibility.Collapsed : Visibility.Visible;
            if (currentPlan is not null)
            {
                CurrentPlanText.Text = $"You are already on {currentPlan.Tier}.";
            }

            // Store state is always reported as Available here. Load failures that throw skip this
            // event.
            TrackShown(
                AlmeBex.Core.Telemetry.PaywallStoreState.Available,
                plans.Count,
                productsLoaded,
                plans.Any(p => p.IntroductoryPriceDisplay is not null),
                null,
                "sheet_opened");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load ApplePaywallView");
            ShowStatus("Subscriptions are available. Try again in a moment.");
        }
        finally
        {
            // Clears the loading ring on success and on failure.
            SetLoading(false);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removes the handler added in the constructor, so the store's event no longer holds a
        // reference to this view.
        _store.TransactionObserved -= OnTransactionObserved;
    }

    private async void OnBuy(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ProductCard { ProductId: var productId } })
            return;

        SetBusy(true);
        var result = await _store.PurchaseAsync(productId);
        switch (result.Outcome)
        {
            // A Purchased result without a transaction does not match this case and falls through
            // to default.
            case ApplePurchaseOutcome.Purchased when result.Transaction is { } transaction:
                var signedIn = _auth.IsAuthenticated;
                if (signedIn)
                {
                    ShowStatus("Activating your plan...");
                }
                else
                {
                    ShowStatus("Subscription purchased");
                }

                var synced = await SyncVerifiedTransactionAsync(
                    transaction.ProductId,
                    transaction.Id.ToString(),
                    AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe);
                TrackPurchase(
                    AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe,
                    synced
                        ? AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Completed
                        : AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Failed,
                    transaction.ProductId,
                    synced ? null : "apple_iap_sync_failed");
                if (synced)
                {
                    ShowStatus("Subscription active");
                    Entitled?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowStatus("Your Apple purchase was verified, but the app could not activate it yet.");
                }
                break;

            case ApplePurchaseOutcome.Cancelled:
                TrackPurchase(
                    AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe,
                    AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Cancelled,
                    productId);
                ShowStatus("Purchase cancelled");
                break;

            // Pending is recorded with the Cancelled outcome; the "pending" reason is what
            // separates it from a user cancel in telemetry.
            case ApplePurchaseOutcome.Pending:
                TrackPurchase(
                    AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe,
                    AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Cancelled,
                    productId,
                    "pending");
                ShowStatus("Purchase pending approval");
                break;

            case ApplePurchaseOutcome.Unavailable:
                TrackPurchase(
                    AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe,
                    AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Failed,
                    productId,
                    "store_unavailable");
                ShowStatus("Subscriptions are unavailable");
                break;

            default:
                var failure = result.ErrorMessage;
                // When this returns false, the product is treated as no longer offered. The raw
                // error goes only to telemetry, with a fixed reason code when there is none.
                if (!ShouldShowPurchaseFailure(result))
                {
                    ShowStatus("This subscription is no longer available.");
                    TrackPurchase(
                        AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe,
                        AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Failed,
                        productId,
                        failure ?? "apple_iap_product_unavailable");
                    break;
                }

                // A non-blank store error is shown on its own line under the generic message.
                ShowStatus(string.IsNullOrWhiteSpace(failure)
                    ? "Something went wrong. Try again in a moment."
                    : $"Something went wrong. Try again in a moment.\n{failure}");
                TrackPurchase(
                    AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe,
                    AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Failed,
                    productId);
                break;
        }

        SetBusy(false);
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        ShowStatus("Checking your purchases...");

        var current = await _store.CurrentEntitlementsAsync();
        // An empty entitlement list is tracked with outcome None and an empty product id. Busy is
        // cleared here because of the early return.
        if (current.Count == 0)
        {
            ShowStatus("Nothing to restore.");
            TrackPurchase(
                AlmeBex.Core.Telemetry.PaywallPurchaseAction.Restore,
                AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.None,
                "");
            SetBusy(false);
            return;
        }

        var restored = 0;
        // Entries without a transaction are skipped, and each remaining one is linked separately.
        foreach (var purchase in current.Where(p => p.Transaction is not null))
        {
            if (await SyncVerifiedTransactionAsync(
                purchase.Transaction!.ProductId,
                purchase.Transaction.Id.ToString(),
                AlmeBex.Core.Telemetry.PaywallPurchaseAction.Restore))
            {
                restored++;
            }
        }

        // One successful link is enough. For example, with 3 entitlements of which 1 links, the
        // result is "Purchases restored".
        if (restored > 0)
        {
            ShowStatus("Purchases restored");
            Entitled?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            ShowStatus("We found your purchase, but the app could not activate it yet.");
            TrackPurchase(
                AlmeBex.Core.Telemetry.PaywallPurchaseAction.Restore,
                AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Failed,
                "",
                linkFailure: "apple_iap_sync_failed");
        }

        SetBusy(false);
    }

    private void OnTransactionObserved(object? sender, ApplePurchaseResult result)
    {
        // Queues the work on this view's dispatcher so the link call, status text and Entitled run
        // on the UI thread whatever thread raised the event. If TryEnqueue returns false, this
        // transaction is not handled here.
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (result.Transaction is not { } transaction)
                return;

            var synced = await SyncVerifiedTransactionAsync(
                transaction.ProductId,
                transaction.Id.ToString(),
                AlmeBex.Core.Telemetry.PaywallPurchaseAction.Restore,
                silentFailure: true);
            if (synced)
            {
                Entitled?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    /// <summary>
    /// Adopts an Apple transaction on the signed-in account.
    /// </summary>
    private async Task<bool> SyncVerifiedTransactionAsync(
        string productId,
        string? transactionId,
        AlmeBex.Core.Telemetry.PaywallPurchaseAction action,
        bool silentFailure = false)
    {
        var result = await _linker.LinkAsync(transactionId ?? string.Empty);

        // Only a failed link counts as a failure.
        if (!result.Success)
        {
            // With an empty or null Message the text ends in a space, which TrimEnd removes: "We
            // could not activate that purchase."
            if (!silentFailure) ShowStatus($"We could not activate that purchase. {result.Message}".TrimEnd());
            TrackPurchase(action, AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Failed, productId, result.Failure.ToString());
            return false;
        }

        TrackPurchase(action, AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Completed, productId);

        // A signed-out subscriber whose purchase linked is told which account to sign in with. The
        // text falls back to a generic phrase when no email came back.
        if (!_auth.IsAuthenticated &&
            action == AlmeBex.Core.Telemetry.PaywallPurchaseAction.Subscribe)
        {
            ShowStatus("Subscription purchased. Sign in with your Apple ID email to activate it.");
            return true;
        }

        return true;
    }

    private void TrackShown(
        AlmeBex.Core.Telemetry.PaywallStoreState storeState,
        int productCount,
        bool plansShown,
        bool introOffer,
        PaywallSuppression? suppression,
        string reason)
    {
        _telemetry.Track(
            AlmeBex.Core.Telemetry.PaywallMuseTelemetry.Show(
                AlmeBex.Core.Telemetry.PaywallMuseTelemetry.Free,
                AlmeBex.Core.Telemetry.PaywallMuseTelemetry.Apple,
                storeState,
                productCount,
                plansShown,
                Velbelor.Telemetry.TelemetrySeverity.Info,
                0,
                0,
                introOffer,
                suppression,
                AlmeBex.Core.Telemetry.PaywallMuseTelemetry.Continuity,
                needsCloudLink: false,
                reason));
    }

    private void TrackPurchase(
        AlmeBex.Core.Telemetry.PaywallPurchaseAction action,
        AlmeBex.Core.Telemetry.PaywallPurchaseOutcome outcome,
        string productId,
        string? linkFailure = null)
    {
        // A cloud-link result is only derived for completed restores. It is OK or SkippedSignedOut
        // depending on sign-in state when tracking runs; every other action or outcome reports
        // None.
        var cloudLink = action == AlmeBex.Core.Telemetry.PaywallPurchaseAction.Restore &&
            outcome == AlmeBex.Core.Telemetry.PaywallPurchaseOutcome.Completed
                ? _auth.IsAuthenticated
                    ? AlmeBex.Core.Telemetry.PaywallMuseTelemetry.CloudLinkOk
                    : AlmeBex.Core.Telemetry.PaywallMuseTelemetry.CloudLinkSkippedSignedOut
                : AlmeBex.Core.Telemetry.PaywallMuseTelemetry.CloudLinkNone;

        _telemetry.Track(new PaywallPurchaseResultEvent
        {
            Source = AlmeBex.Core.Telemetry.PaywallMuseTelemetry.Continuity,
            Action = (int)action,
            Outcome = (int)outcome,
            ProductId = AlmeBex.Core.Telemetry.PaywallMuseTelemetry.ProductIdOrDefault(productId),
            AppStore = AlmeBex.Core.Telemetry.PaywallMuseTelemetry.Apple,
            CloudLinkOutcome = cloudLink,
            LinkFailure = linkFailure ?? string.Empty,
        });
    }

    private async void OnTerms(object sender, RoutedEventArgs e)
    {
        await OpenWebsiteLegalLinkAsync(AlmeBex.Core.Site.SiteLinks.Terms);
    }

    private async void OnPrivacy(object sender, RoutedEventArgs e)
    {
        await OpenWebsiteLegalLinkAsync(AlmeBex.Core.Site.SiteLinks.Privacy);
    }

    private void SetLoading(bool loading)
    {
        LoadingRing.IsActive = loading;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Busy only disables the restore button.
        RestoreButton.IsEnabled = !busy;
    }

    /// <summary>A failure without a store message means the product is no longer offered.</summary>
    private static bool ShouldShowPurchaseFailure(ApplePurchaseResult result) =>
        result.Outcome != ApplePurchaseOutcome.Failed || !string.IsNullOrWhiteSpace(result.ErrorMessage);

    private static async Task OpenWebsiteLegalLinkAsync(Uri link) => await Windows.System.Launcher.LaunchUriAsync(link);

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Used as the DataContext of each card. Property names must match the XAML bindings, and OnBuy
    /// reads ProductId from it.
    /// </summary>
    private sealed record ProductCard(
        string ProductId,
        string Title,
        string Description,
        string PriceCaption,
        string IntroductoryOffer,
        Visibility IntroVisibility,
        string BuyCaption);
}
