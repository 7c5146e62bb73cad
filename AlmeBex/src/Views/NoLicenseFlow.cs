/*
 * Supports the no-licence screen: it starts trials through the server, reads the answer as an
 * outcome, picks the message and route that follow, and reports the reader's actions.
 * StartTrialAsync turns the server's result into an InAppTrialAttempt; the page's recovery helpers
 * turn its outcome into a trial message and hand the role hint to ReaderDecisionRoleRouting, whose
 * static LastHint is shared across callers. The paywall side loads store plans into
 * StoreProductsControl through PaywallSurfaceBoot, which records the active attempt before
 * fetching. RefreshAuthenticationState is the last step of any route: only a valid licence from
 * the server opens the Shell.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Store;
using AlmeBex.Services;
using Uno.Extensions.Navigation;

namespace AlmeBex.Views;

/// <summary>
/// Each value becomes a telemetry action id through ToEventId.
/// </summary>
public enum NoLicenceAction
{
    Leave,
    Retry,
    StartTrial,
    StartTrialUndecided,
    StartTrialFallback,
    Subscribe,
}

public enum NoLicenceOutcome
{
    Attempted,
    Succeeded,
    Refused,
    Failed,
}

public enum NoLicenceVariant
{
    Standard,
}

public static class NoLicenceEventIds
{
    /// <summary>The value in snake case, e.g. StartTrialFallback gives "start_trial_fallback".</summary>
    public static string ToEventId<T>(this T value) where T : struct, Enum
    {
        // Works on the enum's name; a value without a name would give its number as text.
        var name = value.ToString();
        var id = new StringBuilder();
        foreach (var c in name)
        {
            // An underscore goes before each capital except the first character, so "Leave" gives
            // "leave" and consecutive capitals each get their own underscore.
            if (char.IsUpper(c) && id.Length > 0) id.Append('_');
            id.Append(char.ToLowerInvariant(c));
        }
        return id.ToString();
    }
}

/// <summary>Who is asking, as the store flows report it.</summary>
public sealed record ReaderInfo(IReadOnlyDictionary<string, string> Values);

/// <summary>One trial or purchase attempt; a flow that hands over elsewhere marks it suspended.</summary>
public sealed class InAppTrialContext(ReaderInfo reader, IStorefrontRegion? storefront = null)
{
    public ReaderInfo Reader { get; } = reader;

    public IStorefrontRegion? Storefront { get; } = storefront;

    public bool Suspended { get; set; }
}

public enum RoleHint
{
    Unknown,
    Subscriber,
}

public enum InAppTrialTier
{
    Trial,
    Subscriber,
}

public enum InAppTrialStatus
{
    Started,
    UnavailableReason,
    Failed,
}

public enum InAppTrialResultType
{
    Started,
    AlreadyTrialed,
    Refused,
}

public enum UnavailableReason
{
    NoLocalOffer,
}

public enum TrialAlert
{
    FreeTrialActive,
}

/// <summary>
/// Only Status is required; the factory methods below fill the fields each case needs.
/// </summary>
public sealed record InAppTrialOutcome(InAppTrialStatus Status, InAppTrialTier? Tier = null, string? ReasonCode = null, RoleHint? RoleHint = null, string? Message = null)
{
    /// <summary>No bundled store configuration to ask: the trial is unavailable from the store.</summary>
    public static InAppTrialOutcome BundledStoreKitFailure() => new(InAppTrialStatus.UnavailableReason, ReasonCode: "storekit_unavailable");

    /// <summary>
    /// Always the trial tier; StartTrialAsync replaces it with the server's tier through a
    /// with-expression.
    /// </summary>
    public static InAppTrialOutcome Started() => new(InAppTrialStatus.Started, InAppTrialTier.Trial);

    /// <summary>
    /// Marks the outcome with the Subscriber hint, so routing by role sends the reader on to the
    /// Shell.
    /// </summary>
    public static InAppTrialOutcome PurchasedExistingAccount(InAppTrialTier tier, string message) =>
        new(InAppTrialStatus.Started, tier, RoleHint: Views.RoleHint.Subscriber, Message: message);
}

public sealed record InAppTrialAttempt(bool Started, InAppTrialResultType ResultType, InAppTrialOutcome? Outcome);

public static class InAppTrialAttempts
{
    /// <summary>Starts the account's trial through the server and reads its answer as an outcome.</summary>
    public static async Task<InAppTrialAttempt> StartTrialAsync(this IInAppTrialService trial, InAppTrialContext context)
    {
        // The "no_licence" argument tells the server which screen asked.
        var result = await trial.StartAsync("no_licence");
        // Only the exact tier text "subscriber" gives the subscriber tier; any other or missing
        // tier reads as a trial.
        if (result.Started)
            return new(true, InAppTrialResultType.Started, InAppTrialOutcome.Started() with
            {
                Tier = result.Tier == "subscriber" ? InAppTrialTier.Subscriber : InAppTrialTier.Trial,
            });
        // A reason containing "already" in any case means the account has trialed before; a null
        // or other reason is a plain refusal, and the raw reason goes on as the outcome's code.
        var already = result.Reason?.Contains("already", StringComparison.OrdinalIgnoreCase) == true;
        return new(false, already ? InAppTrialResultType.AlreadyTrialed : InAppTrialResultType.Refused,
            new InAppTrialOutcome(InAppTrialStatus.UnavailableReason, ReasonCode: result.Reason));
    }
}

public static class AlertForRefusalOutcome
{
    /// <summary>
    /// A code containing "active" in any case maps to the active-trial alert; null or any other
    /// code gives no alert.
    /// </summary>
    public static TrialAlert? TryMap(string? reasonCode) =>
        reasonCode?.Contains("active", StringComparison.OrdinalIgnoreCase) == true ? TrialAlert.FreeTrialActive : null;
}

public static class InAppTrialUnavailableRecovery
{
    /// <summary>
    /// A missing offer becomes the Unavailable offer, so callers never handle null.
    /// </summary>
    public static InAppTrialOffer Normalize(InAppTrialOffer? offer) => offer ?? InAppTrialOffer.Unavailable;
}

/// <summary>The no-licence screen's store messages; "{benefit}" names what the licence gives.</summary>
public static class UpsellMessage
{
    public const string Trialed = "This account has already had its free trial.";
    public const string FreeTrialAlreadyActive = "A free trial is already active on this account.";
    public const string FreeTrialSuppressed = "A free trial isn't available for this account right now.";
    public const string CouldntStartTrial = "The free trial couldn't be started. Please try again.";

    /// <summary>
    /// Matched by exact text, so a message after BenefitNamed or any other text is not a failure.
    /// </summary>
    private static readonly HashSet<string> Failures = [Trialed, FreeTrialAlreadyActive, FreeTrialSuppressed, CouldntStartTrial];

    public static bool IsFailure(string message) => Failures.Contains(message);

    /// <summary>
    /// Replaces every "{benefit}" placeholder; a message without one comes back unchanged.
    /// </summary>
    public static string BenefitNamed(string message) => message.Replace("{benefit}", "AlmeBex");
}

/// <summary>A loading layer over the page, shown for at least <c>minimum</c> milliseconds.</summary>
public static class StoreLoadingOverlay
{
    /// <summary>
    /// The caller's await lasts exactly the delay, so this both shows progress and holds the flow
    /// for that time.
    /// </summary>
    public static async Task ShowLoadingAsync(FrameworkElement page, InAppTrialContext context, string title, string message, string transition, int minimum)
    {
        // The overlay takes the page's size at the moment it opens and doesn't follow later
        // resizes.
        var popup = new Popup
        {
            XamlRoot = page.XamlRoot,
            Child = new Grid
            {
                Width = page.ActualWidth,
                Height = page.ActualHeight,
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"],
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { new ProgressRing { IsActive = true }, new TextBlock { Text = title }, new TextBlock { Text = message } },
                    },
                },
            },
        };
        // Opened, held for minimum milliseconds, then closed; a minimum of 0 opens and closes it
        // at once.
        popup.IsOpen = true;
        await Task.Delay(minimum);
        popup.IsOpen = false;
    }
}

/// <summary>Where a reader goes once the store flow knows whether the account already holds a subscription.</summary>
public static class ReaderDecisionRoleRouting
{
    /// <summary>
    /// Static, so the last hint is shared by every no-licence flow until an exit clears it.
    /// </summary>
    public static RoleHint? LastHint { get; private set; }

    public static void NavigateByRole(Frame frame, RoleHint hint)
    {
        LastHint = hint;
        // Only a subscriber hint navigates, without awaiting it; an unknown hint is just recorded.
        if (hint == RoleHint.Subscriber) _ = new FrameNavigator(frame).NavigateRouteAsync(frame, "Shell");
    }

    /// <summary>The reader left the no-licence screen: the pending decision goes with them.</summary>
    public static void HandleExitAttempt() => LastHint = null;
}

public sealed record PaywallAttempt(InAppTrialContext Context);

/// <summary>The store's plans as buttons that buy them.</summary>
public sealed partial class StoreProductsControl(ReaderInfo reader, bool includeMemberService) : ContentControl
{
    public ReaderInfo Reader { get; } = reader;

    public bool IncludeMemberService { get; } = includeMemberService;

    /// <summary>
    /// Replaces any earlier content; an empty product list leaves an empty panel.
    /// </summary>
    public void SetProducts(IReadOnlyList<AppleSubscriptionProduct> products, IAppleSubscriptionStore store)
    {
        var list = new StackPanel { Spacing = 8 };
        foreach (var product in products)
        {
            var button = new Button { Content = $"{product.DisplayName} · {product.DisplayPrice}", HorizontalAlignment = HorizontalAlignment.Stretch };
            // When a purchase finishes, the list is replaced by a text block with the error
            // message, or with empty text when there is none.
            button.Click += async (_, _) => SetError((await store.PurchaseAsync(product.ProductId)).ErrorMessage ?? "");
            list.Children.Add(button);
        }
        Content = list;
    }

    public void SetError(string failure) => Content = new TextBlock { Text = failure, TextWrapping = TextWrapping.Wrap };
}

public static class AppleSubscriptionProductsClient
{
    public static Task<IReadOnlyList<AppleSubscriptionProduct>> FetchInfoAsync(IAppleSubscriptionStore store) => store.LoadProductsAsync();
}

public static class PaywallSurfaceBoot
{
    /// <summary>Loads the plans into the paywall, or its error; then re-checks the account.</summary>
    public static async Task ProcessAsync(
        Windows.UI.Core.CoreDispatcher dispatcher,
        StoreProductsControl host,
        Func<Task<IReadOnlyList<AppleSubscriptionProduct>>> fetch,
        Action<IReadOnlyList<AppleSubscriptionProduct>> products,
        Action<string> failure,
        IAppleSubscriptionStore store,
        InAppTrialContext context,
        Func<Task> refresh,
        PaywallAttempt? adopt = null,
        PaywallAttempt? attempt = null)
    {
        // Records the attempt as the active paywall surface before loading; attempt wins over
        // adopt, and both null clears it.
        ActivePaywallSurface.Current = attempt ?? adopt;
        // A failed fetch sends only the exception's message to the failure callback, and the
        // products callback doesn't run.
        try
        {
            products(await fetch());
        }
        catch (Exception e)
        {
            failure(e.Message);
        }
        // The account is re-checked after both success and failure; an exception from refresh
        // reaches the caller.
        await refresh();
    }
}

public sealed partial class NoLicensePage
{
    private const string Trialed = UpsellMessage.Trialed;
    private const string FreeTrialAlreadyActive = UpsellMessage.FreeTrialAlreadyActive;
    private const string FreeTrialSuppressed = UpsellMessage.FreeTrialSuppressed;
    private const string CouldntStartTrial = UpsellMessage.CouldntStartTrial;
    private const string StoreKitNotOfferedMessage = "The store didn't offer a trial for this plan.";

    /// <summary>
    /// Missing ids become empty strings, so every key is always present.
    /// </summary>
    private IReadOnlyDictionary<string, string> GetReaderInfoValues() => new Dictionary<string, string>
    {
        ["auth_user_id"] = _auth.CurrentAuthUserId?.ToString() ?? "",
        ["user_id"] = _auth.UserId ?? "",
        ["family_id"] = _auth.Uid?.ToString() ?? "",
    };

    /// <summary>Subscriber when the last licence saved for this family was valid, else unknown.</summary>
    private RoleHint GetRoleHintFromCachedSubscription() =>
        App.Services.GetRequiredService<ILicenseCache>().LoadEvenIfExpired(_auth.Uid)?.IsValid == true ? RoleHint.Subscriber : RoleHint.Unknown;

    /// <summary>
    /// When an offer that was on screen became unavailable, says so on the page and reports true;
    /// any other outcome is left to the caller.
    /// </summary>
    private bool TryUnavailableInAppTrialRecovery(InAppTrialOutcome? outcome, InAppTrialContext context)
    {
        // Handles only an unavailable outcome while the store still holds a pending unavailable
        // offer; both must hold.
        if (outcome?.Status != InAppTrialStatus.UnavailableReason || _store.PendingUnavailableTrialOffer is null) return false;
        SetTrialMessage(FreeTrialSuppressed);
        return true;
    }

    private void DispatchUnavailableRecoveryOnUiThread(InAppTrialOffer offer, InAppTrialContext context, InAppTrialOutcome outcome, RoleHint hint)
    {
        // An enabled offer shows the success text for the tier, e.g. the subscriber tier gives
        // "Your AlmeBex subscription is active."; a disabled one shows the suppressed-trial text.
        SetTrialMessage(offer.Enabled ? UpsellMessage.BenefitNamed(SuccessMessage(outcome.Tier)) : FreeTrialSuppressed);
        // Routing runs after the message is set, so a subscriber hint leaves for the Shell with
        // it.
        ReaderDecisionRoleRouting.NavigateByRole(Frame, hint);
    }

    private static string SuccessMessage(InAppTrialTier? tier) =>
        tier == InAppTrialTier.Subscriber ? "Your {benefit} subscription is active." : "Your {benefit} trial has started.";

    private static string? OutcomeRefusal(InAppTrialOutcome? outcome) => outcome?.ReasonCode;

    /// <summary>
    /// A missing offer reports 0 days and "False" for eligibility.
    /// </summary>
    private void TrackOfferAction(NoLicenceAction action, InAppTrialOffer? offer) => _telemetry.TrackEvent(
        "NoLicence.OfferAction",
        new Dictionary<string, string>
        {
            ["NoLicence.Action"] = action.ToEventId(),
            ["NoLicence.OfferDays"] = (offer?.Days ?? 0).ToString(),
            ["NoLicence.OfferEligible"] = (offer?.Eligible ?? false).ToString(),
        });

    /// <summary>Asks the server for the family's licence again; a valid one opens the app.</summary>
    private async Task RefreshAuthenticationState()
    {
        var licence = await _license.GetAsync();
        // Not valid: the reader stays on this screen with a message and can try again.
        if (!licence.IsValid)
        {
            SetTrialMessage("No active licence was found for this account yet.");
            return;
        }
        // Set before navigating, so the Shell opens as for an entitled launch.
        App.EntitledOnLaunch = true;
        await new FrameNavigator(Frame).NavigateRouteAsync(this, "Shell");
    }
}
