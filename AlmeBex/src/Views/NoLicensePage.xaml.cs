using System;
using System.Linq;
using System.Threading.Tasks;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Supabase.Gotrue;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Store;
using AlmeBex.Core.Telemetry;
using AlmeBex.Infrastructure.AppEvents;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;
using Microsoft.Extensions.DependencyInjection;
using Uno.Extensions.Navigation;

namespace AlmeBex.Views;

/// <summary>
/// The Cloud Backend's no-licence gate (R10P1 §6.2): shown when the reader is
/// signed in with a valid Supabase session but holds no active
/// <c>entitlements</c> row. It nags the reader to get a licence (or switch
/// accounts), with a way back into the reader. There is no offline licence cache,
/// so this page simply reports the current verification result — it never has to
/// invent a cached grant.
/// </summary>
public sealed partial class NoLicensePage : Page
{
    private readonly IAuthService _auth;
    private readonly ILicenseService _license;
    private readonly IStorefrontRegion _storefront;
    private readonly IAppWebHandoffLauncher _handoff;
    private readonly IAppleSubscriptionStore _store;
    private readonly IInAppTrialService _trial;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger<NoLicensePage> _logger;
    private NoLicenceVariant _variant;

    public NoLicensePage()
    {
        this.InitializeComponent();
        var services = App.Services;
        _auth = services.GetRequiredService<IAuthService>();
        _license = services.GetRequiredService<ILicenseService>();
        _storefront = services.GetRequiredService<IStorefrontRegion>();
        _handoff = services.GetRequiredService<IAppWebHandoffLauncher>();
        _store = services.GetRequiredService<IAppleSubscriptionStore>();
        _trial = services.GetRequiredService<IInAppTrialService>();
        _telemetry = services.GetRequiredService<IVelbelorTelemetry>();
        _logger = services.GetRequiredService<ILogger<NoLicensePage>>();
    }

    /// <summary>
    /// A null refusal becomes an empty string, so every event carries all five keys. The action is
    /// sent twice, once as eventId and once as NoLicence.Action.
    /// </summary>
    private void TrackAction(
        NoLicenceAction action,
        NoLicenceOutcome outcome,
        string? refusal = null)
    {
        // Every no-licence action event shares the same friendly string params,
        // so a refusal→resolved arc is reconstructable in Datadog without
        // EventId joins (R10P1 6.8 / registry decision 6.4).
        _telemetry.TrackEvent(
            "NoLicence.ActionCompleted",
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["eventId"] = action.ToEventId(),
                ["NoLicence.Action"] = action.ToEventId(),
                ["NoLicence.Variant"] = _variant.ToEventId(),
                ["NoLicence.Outcome"] = outcome.ToEventId(),
                ["NoLicence.Refusal"] = refusal ?? string.Empty,
            });
    }

    // ADR 0044: these button handlers nail a SignedInNoLicence work item to the
    // statusline (readyMessage) — TryAdd throws on a duplicate item ID, so where
    // the exact same handler also fires SignInCompleted (the ADR 0036 toast) they
    // take a distinct prefix to keep the two statusline slots
    // (YourATTSignInCompleted/YourATTSigningIn) independent.
    private async void OnStartTrial(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Captured once, so the nested EndWeb and the overlay continuations all act on the same
        // manager instance.
        var items = WorkItemLifecycleManager.Current;
        // VM seeded running and parked on READY (until natural END).
        items.Queue(new ReaderStatusWorkItem("SignedInNoLicenceStartTrial", "Starting free trial", "Signed in.", "Signed in, but no licence.", null));
        items.Signaling("SignedInNoLicenceStartTrial");
        // The slot-1 worker — InitiateWorkIdentifier (R7 v1.5, Q71.C).
        items.Signaling(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence);
        try
        {
            // Refresh the server offer first — it may have appeared (or changed)
            // since launch (R10P1 6.2). A network failure leaves the bundled
            // defaults in place.
            await _store.RefreshInAppTrialOfferAsync(this.XamlRoot);

            // If the in-app offer is genuinely gone (launch absent, or displayed
            // empty/a pin mismatch), never offer a local-only trial — the server
            // RPC is what arms the same-device limit, so a local-only trial would
            // be unlimited (R10P1 6.2). Degrade to the appropriate funnel: an
            // undecided reader goes back to registration; a decided one runs the
            // web trial funnel.
            void EndWeb(string readyMessage, System.Action error)
            {
                items.Queue(new ReaderStatusWorkItem(ReaderStatusWorkItemIds.YourATTSignInCompleted, "Sign-in completed", null, null, null, WorkItemStage.Ready));
                items.Signaled(ReaderStatusWorkItemIds.YourATTSignInCompleted);
                items.Signaling("SignedInNoLicenceStartTrial");
                // Sign-in completion is queued and signalled before the start-trial row ends.
                // MemberService is closed next. InitiateWorkIdentifier is queued at Ready and
                // ended last.
                items.End("SignedInNoLicenceStartTrial", readyMessage, error);
                items.End(ReaderStatusWorkItemIds.MemberService);
                // InitiateWorkIdentifier itemises only expected end outcomes —
                // success and an already-cancelled run (ADR 0044 Q72). This path
                // takes it to the web trial funnel.
                items.Queue(new ReaderStatusWorkItem(
                    ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence,
                    "Initiate Work IDs (and Trials)",
                    null,
                    ReaderStatusWorkItems.TrialFlow.WebContinues(),
                    null,
                    WorkItemStage.Ready));
                items.End(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence, successMessage: ReaderStatusWorkItems.TrialFlow.WebContinues());
            }

            // Checked after the refresh above, so an offer fetched during this click is still
            // honoured.
            if (_store.DisplayedInAppTrialOffer is null)
            {
                if (_store.IsUndecided)
                {
                    // The error callback does nothing on these degrade paths.
                    EndWeb(ReaderStatusWorkItems.TrialFlow.Registering, () => { });
                    TrackAction(
                        NoLicenceAction.StartTrialUndecided,
                        NoLicenceOutcome.Succeeded,
                        nameof(UnavailableReason.NoLocalOffer));
                    // Navigates away while the finally block still closes the start-trial row.
                    _ = this.Navigator()?.NavigateRouteAsync(this, "AppDecision");
                }
                else
                {
                    EndWeb(ReaderStatusWorkItems.TrialFlow.Web, () => { });
                    TrackAction(
                        NoLicenceAction.StartTrialFallback,
                        NoLicenceOutcome.Succeeded,
                        nameof(UnavailableReason.NoLocalOffer));
                    // The role comes from the cached subscription because this path has no trial
                    // outcome.
                    ReaderDecisionRoleRouting.NavigateByRole(Frame, GetRoleHintFromCachedSubscription());
                }

                return;
            }

            // One context for the whole attempt — created BEFORE ShowLoadingAsync
            // so the overlay can report into it (R10P1 6.3, ADR 0028).
            var context = new InAppTrialContext(
                new ReaderInfo(GetReaderInfoValues()),
                storefront: _storefront);

            // Lingering loading screen (>= 1s, cancellable) runs IN PARALLEL with
            // the trial launch (ADR 0028 4a-bis). It returns the captured
            // bundled-StoreKit-test failure, if any.
            var loadTask = StoreLoadingOverlay.ShowLoadingAsync(
                this,
                context,
                "Preparing secure trial",
                "This usually only takes a moment.",
                transition: "frosted",
                minimum: 1000);

            // With no StoreKit2 configuration file, `Product.ProductsAsync` keeps
            // hitting App Store Connect and its local server, generating repeated
            // send/timeout/cancel traces for the same trial.
            if (TryUnavailableInAppTrialRecovery(InAppTrialOutcome.BundledStoreKitFailure(), context))
            {
                // InitiateWorkIdentifier (R7 v1.5) surfaces the genuine trial
                // outcome rather than `WebContinues` (ADR 0044 Q75): thread
                // the recovery's account hint and terminal outcome through to
                // its step.
                var hint = GetRoleHintFromCachedSubscription();
                // Runs only after the loading overlay completes, which is at least 1000 ms, and on
                // the UI thread. The handler returns at once without waiting for it. The hint is
                // read before scheduling: a known role reports an already-armed subscriber
                // outcome, while Unknown reports a plain start.
                _ = loadTask.ContinueWith(
                    _ => DispatchUnavailableRecoveryOnUiThread(
                        InAppTrialUnavailableRecovery.Normalize(_store.PendingUnavailableTrialOffer),
                        context,
                        hint != RoleHint.Unknown
                            ? InAppTrialOutcome.PurchasedExistingAccount(
                                InAppTrialTier.Subscriber,
                                "Manage in Account Settings")
                            : InAppTrialOutcome.Started(),
                        hint),
                    TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }

            // The overlay keeps running in parallel. loadTask is never awaited on the paths below,
            // only continued from.
            var result = await _trial.StartTrialAsync(context);

            // ADR 0042 Q66: the offer decides here whether to suspend a still-
            // running flow.
            if (context.Suspended)
            {
                // Ordering (ADR 0044 R4): YourAppDisplayed::START runs FCFS from
                // arm time, but the safe `:COMPLETE` registration must not precede
                // YourATTSignInCompleted's INITIATE. Nail a fresh
                // YourATTSignInCompleted to the statusline (same discipline as the
                // offline degrade; blocks with a PreItemChange toast if you're mid
                // sign-in), SIGNAL it at once — the overlay already completed — and
                // End it at READY right after, before the web window. Then queue
                // and END InitiateWorkIdentifier (ADR 0044 Q75): this path did its
                // outcome work — stood up the window host (or degraded to the
                // browser) and gathered the ephemeral device_id for the web app —
                // so it surfaces the genuine result, not WebContinues: Account
                // Settings entry points (which never reach store products) end as
                // already-armed, everything else as started.
                items.Queue(new ReaderStatusWorkItem(ReaderStatusWorkItemIds.YourATTSignInCompleted, "Sign-in completed", null, null, null, WorkItemStage.Ready));
                items.Signaled(ReaderStatusWorkItemIds.YourATTSignInCompleted);
                items.Signaling("SignedInNoLicenceStartTrial");
                items.End("SignedInNoLicenceStartTrial", ReaderStatusWorkItems.TrialFlow.Web, () => { });

                // Falls back to the cached subscription when there is no outcome or the outcome
                // carries no role hint.
                var hint = result.Outcome?.RoleHint ?? GetRoleHintFromCachedSubscription();
                // Deferred until the overlay finishes. Sign-in completion is queued, signalled and
                // ended first, and only then is InitiateWorkIdentifier queued and ended. Its
                // message is "Manage in Account Settings" for a known role and "Web trial started"
                // for Unknown.
                _ = loadTask.ContinueWith(
                    _ =>
                    {
                        items.Queue(new ReaderStatusWorkItem(ReaderStatusWorkItemIds.YourATTSignInCompleted, "Sign-in completed", null, null, null, WorkItemStage.Ready));
                        items.Signaled(ReaderStatusWorkItemIds.YourATTSignInCompleted);
                        items.End(ReaderStatusWorkItemIds.YourATTSignInCompleted);

                        items.Queue(new ReaderStatusWorkItem(
                            ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence,
                            "Initiate Work IDs (and Trials)",
                            null,
                            hint != RoleHint.Unknown ? "Manage in Account Settings" : "Web trial started",
                            null,
                            WorkItemStage.Ready));
                        items.End(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence, successMessage: hint != RoleHint.Unknown ? "Manage in Account Settings" : "Web trial started");
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
                TrackAction(NoLicenceAction.StartTrial, NoLicenceOutcome.Succeeded, "Suspended");
                ReaderDecisionRoleRouting.NavigateByRole(
                    Frame,
                    result.Outcome?.RoleHint ?? GetRoleHintFromCachedSubscription());
                return;
            }

            // Branch order matters. The FreeTrialActive mapping must come before the generic
            // UnavailableReason branch. Otherwise an already-active trial would run the recovery
            // and report FreeTrialSuppressed.
            if (result.Started)
            {
                EndStoreFlowItems(SuccessMessage(result.Outcome?.Tier));
                TrackAction(NoLicenceAction.StartTrial, NoLicenceOutcome.Succeeded, OutcomeRefusal(result.Outcome));
                TrackOfferAction(NoLicenceAction.StartTrial, _store.PendingUnavailableTrialOffer);
            }
            else if (result.ResultType == InAppTrialResultType.AlreadyTrialed)
            {
                EndStoreFlowItems(Trialed);
                TrackAction(NoLicenceAction.StartTrial, NoLicenceOutcome.Refused, OutcomeRefusal(result.Outcome));
            }
            else if (result.Outcome?.Status == InAppTrialStatus.UnavailableReason &&
                AlertForRefusalOutcome.TryMap(result.Outcome.ReasonCode) == TrialAlert.FreeTrialActive)
            {
                EndStoreFlowItems(FreeTrialAlreadyActive);
                TrackAction(NoLicenceAction.StartTrial, NoLicenceOutcome.Refused, OutcomeRefusal(result.Outcome));
            }
            else if (result.Outcome?.Status == InAppTrialStatus.UnavailableReason)
            {
                // The recovery's return value is ignored here. The row reports FreeTrialSuppressed
                // whether or not a recovery was dispatched.
                TryUnavailableInAppTrialRecovery(result.Outcome, context);
                EndStoreFlowItems(FreeTrialSuppressed);
                TrackAction(NoLicenceAction.StartTrial, NoLicenceOutcome.Refused, OutcomeRefusal(result.Outcome));
                TrackOfferAction(NoLicenceAction.StartTrial, _store.PendingUnavailableTrialOffer);
            }
            else
            {
                // This is the only caller that sets the Not-Offered flag.
                EndStoreFlowItems(CouldntStartTrial, unsureSetNotOffered: true);
                TrackAction(NoLicenceAction.StartTrial, NoLicenceOutcome.Failed, OutcomeRefusal(result.Outcome));
            }
        }
        finally
        {
            // Runs on every exit from the handler, including the early returns and the path that
            // leaves an overlay continuation pending, so the start-trial row is always told to end
            // when the handler finishes.
            WorkItemLifecycleManager.Current.End("SignedInNoLicenceStartTrial");
        }
    }

    private void SetTrialMessage(string text)
    {
        // Setting the text alone would not show it, because TrialMessage starts collapsed.
        TrialMessage.Text = text;
        TrialMessage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// End the <c>SignedIn.NoLicence</c> flow item and its ride-along member-
    /// service row with an explicit StoreKit outcome (ADR 0044 Q72). This page
    /// only ends these two items via the Home strip and on a plan change, so an
    /// unended item would otherwise freeze its statusline row forever. A
    /// trial/benefit message nails a Failure-class item (it reports over the
    /// row, blocking while ongoing, in red); a plain message nails a
    /// Success-class item.
    ///
    /// <para><paramref name="unsureSetNotOffered"/> sets the
    /// StoreKit Not-Offered flag (ADR 0044 Q72.E) — the one system-wide
    /// classification. It is set ONLY where a pinned store product returned
    /// "unknown" (notOffered): the decided trial upsell when the pinned
    /// introductory offer came back NONE. It is NEVER set on a generic load or
    /// purchase failure, and never on network/cancel/plan-changed outcomes.</para>
    /// </summary>
    private static void EndStoreFlowItems(
        string? storeFlowMessage,
        bool unsureSetNotOffered = false)
    {
        var items = WorkItemLifecycleManager.Current;
        // With no message, only the Manage Subscription row is ended. The StoreKit handoff row is
        // not queued, so it gets no Success or Failure class.
        if (storeFlowMessage is null)
        {
            items.Ended(ReaderStatusWorkItemIds.YourAppManageSubscription);
            if (unsureSetNotOffered)
            {
                items.Unsure(ReaderStatusWorkItemIds.HYPEDAppHandoffStoreKit, StoreKitNotOfferedMessage);
            }

            return;
        }

        // The class is read from the raw message before BenefitNamed rewrites it. Both rows share
        // the same text and the same class.
        var failed = UpsellMessage.IsFailure(storeFlowMessage);
        var message = UpsellMessage.BenefitNamed(storeFlowMessage);
        void NailAndEnd(
            string id,
            string title,
            WorkItems.YourAppManageSubscription.HasValidSubscriptionRole? role)
        {
            items.Queue(new ReaderStatusWorkItem(
                id,
                title,
                null,
                message,
                null,
                WorkItemStage.Ready,
                role));
            if (failed)
            {
                items.Failed(id, message);
            }
            else
            {
                items.Succeeded(id);
            }
        }

        // Manage Subscription is queued and closed first. The StoreKit handoff row follows with
        // the role set to Yes.
        NailAndEnd(ReaderStatusWorkItemIds.YourAppManageSubscription, "Manage Subscription", role: null);
        NailAndEnd(
            ReaderStatusWorkItemIds.HYPEDAppHandoffStoreKit,
            "Apple StoreKit 2 Handoff",
            WorkItems.YourAppManageSubscription.HasValidSubscriptionRole.Yes);

        // Applied after the handoff row has been queued and closed, so the Not-Offered flag lands
        // on a row that already exists.
        if (unsureSetNotOffered)
        {
            items.Unsure(ReaderStatusWorkItemIds.HYPEDAppHandoffStoreKit, StoreKitNotOfferedMessage);
        }
    }

    private async void OnExport(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => await Services.PageExporter.ExportAsync(Frame, _logger);

    private void ShowPaywall()
    {
        ExportLink.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // The host is shown only when no other paywall surface is active. The content is still
        // built and booted either way, and the export link is hidden in both cases.
        bool surfaceActive = Services.ActivePaywallSurface.Current is not null;
        if (!surfaceActive)
        {
            PaywallHost.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        var host = new StoreProductsControl(
            new ReaderInfo(GetReaderInfoValues()),
            includeMemberService: true);
        // One context per paywall surface (store products + server phase),
        // replacing the retired InitializePage (ADR 0042). Created BEFORE its
        // boot so the boot's status line is wired (C3).
        var context = new InAppTrialContext(
            new ReaderInfo(GetReaderInfoValues()),
            storefront: _storefront);

        // Per-attempt boot (Page.Unloaded removed — ADR 0042). The hub is
        // hosted directly by this page, so the surface is immortal (G1):
        // host, boot and render exactly once.
        var attempt = new PaywallAttempt(context);
        PaywallHost.Content = host;
        // Fire-and-forget. Fetch failures reach the reader only through the SetError callback,
        // never through this call.
        _ = PaywallSurfaceBoot.ProcessAsync(
            Dispatcher,
            host,
            () => AppleSubscriptionProductsClient.FetchInfoAsync(_store),
            products => host.SetProducts(products, _store),
            failure => host.SetError(failure),
            _store,
            context,
            RefreshAuthenticationState,
            adopt: null,
            attempt: attempt);
    }

    private void ApplyButtonVariant()
    {
        // The trial button is hidden only when some Run's whole text equals "PROMO" exactly, a
        // case-sensitive match. With the caption as declared in the markup, the button stays
        // visible.
        StartTrialButton.Visibility = System.Linq.Enumerable.Contains(TrialCaption.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().Select(r => r.Text), "PROMO")
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
    }

    private async void OnSubscribe(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // ADR 0044: nail the flow item to the statusline up front — statusline,
        // never the popup membership strip (which is popup-driven only).
        WorkItemLifecycleManager.Current.Queue(new ReaderStatusWorkItem("SignedInNoLicenceSubscribe", "Processing member service option", "Signed in.", "Signed in, but no licence.", null, WorkItemStage.Ready));
        WorkItemLifecycleManager.Current.Signaling("SignedInNoLicenceSubscribe");

        // The web trial funnel finishes in the hidden window, which asynchronously
        // resolves the device_id and claims the trial — back here the page only
        // reports that it continued in the app (contract §7.6).
        void WebFunnelContinues()
        {
            // Queued at Ready, then ended with the same WebContinues text, so the row shows the
            // continued-in-app result.
            WorkItemLifecycleManager.Current.Queue(new ReaderStatusWorkItem(
                ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence,
                "Initiate Work IDs (and Trials)",
                null,
                ReaderStatusWorkItems.TrialFlow.WebContinues(),
                null,
                WorkItemStage.Ready));
            WorkItemLifecycleManager.Current.End(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence, successMessage: ReaderStatusWorkItems.TrialFlow.WebContinues());
            WorkItemLifecycleManager.Current.End("SignedInNoLicenceSubscribe", ReaderStatusWorkItems.TrialFlow.WebContinues(), () => { });
        }

        try
        {
            // One context for the whole attempt — captured BEFORE any status
            // change so a rebind cannot corrupt it (R10P1 C4, ADR 0028).
            var context = new InAppTrialContext(
                new ReaderInfo(GetReaderInfoValues()),
                storefront: _storefront);

            // The undecided→register path is not a store operation.
            if (_store.IsUndecided)
            {
                // complexity-baseline: ignore
                WorkItemLifecycleManager.Current.Ended(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence);
                WorkItemLifecycleManager.Current.End("SignedInNoLicenceSubscribe");
                TrackAction(
                    NoLicenceAction.Subscribe,
                    NoLicenceOutcome.Succeeded,
                    nameof(UnavailableReason.NoLocalOffer));
                _ = this.Navigator()?.NavigateRouteAsync(this, "AppDecision");
                return;
            }

            // Lingering loading screen (>= 1s, cancellable) runs IN PARALLEL with
            // the purchase work (ADR 0028 4a-bis).
            var loadTask = StoreLoadingOverlay.ShowLoadingAsync(
                this,
                context,
                "Getting things ready",
                "This usually only takes a moment.",
                transition: "frosted",
                minimum: 1000);

            // When this returns true, StartTrialAsync is never called for this click. The recovery
            // is replayed once the overlay finishes.
            if (TryUnavailableInAppTrialRecovery(InAppTrialOutcome.BundledStoreKitFailure(), context))
            {
                _ = loadTask.ContinueWith(
                    _ => DispatchUnavailableRecoveryOnUiThread(
                        InAppTrialUnavailableRecovery.Normalize(_store.PendingUnavailableTrialOffer),
                        context,
                        InAppTrialOutcome.Started(),
                        GetRoleHintFromCachedSubscription()),
                    TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }

            var result = await _trial.StartTrialAsync(context);

            // ADR 0042 Q66: suspended → the boot-time upsell's gated
            // PaywallAttempt adopts this context, pad and loading screen;
            // this (main) page's register button stays an independent path.
            if (context.Suspended)
            {
                WebFunnelContinues();
                TrackAction(NoLicenceAction.Subscribe, NoLicenceOutcome.Succeeded, "Suspended");
                ReaderDecisionRoleRouting.NavigateByRole(
                    Frame,
                    result.Outcome?.RoleHint ?? GetRoleHintFromCachedSubscription());
                return;
            }

            // complexity-baseline: ignore
            // Already-on-account → Manage Subscription (ADR 0030).
            if (result.Outcome?.Tier == InAppTrialTier.Subscriber)
            {
                WebFunnelContinues();
                TrackAction(NoLicenceAction.Subscribe, NoLicenceOutcome.Succeeded, OutcomeRefusal(result.Outcome));
                TrackOfferAction(NoLicenceAction.Subscribe, _store.PendingUnavailableTrialOffer);
                ReaderDecisionRoleRouting.NavigateByRole(
                    Frame,
                    result.Outcome?.RoleHint ?? GetRoleHintFromCachedSubscription());
                return;
            }

            if (result.Started)
            {
                // The Initiate row is ended without being queued again. The flow item ends with no
                // message on both the started and the refused paths.
                WorkItemLifecycleManager.Current.Ended(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence);
                WorkItemLifecycleManager.Current.End("SignedInNoLicenceSubscribe");
                TrackAction(NoLicenceAction.Subscribe, NoLicenceOutcome.Succeeded, OutcomeRefusal(result.Outcome));
                TrackOfferAction(NoLicenceAction.Subscribe, _store.PendingUnavailableTrialOffer);
            }
            else
            {
                TryUnavailableInAppTrialRecovery(result.Outcome, context);
                WorkItemLifecycleManager.Current.Ended(ReaderStatusWorkItemIds.InitiateWorkIdentifierNoLicence);
                WorkItemLifecycleManager.Current.End("SignedInNoLicenceSubscribe");
                TrackAction(NoLicenceAction.Subscribe, NoLicenceOutcome.Refused, OutcomeRefusal(result.Outcome));
            }
        }
        finally
        {
            // Runs after every exit, including the undecided, recovery, suspended and subscriber
            // returns.
            WorkItemLifecycleManager.Current.End("SignedInNoLicenceSubscribe");
        }

    }

    private void OnRefresh(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The user already signed in (this is the direct download/web path), so
        // re-check the entitlement rather than fall through to Poll's sign-out.
        WorkItemLifecycleManager.Current.Queue(new ReaderStatusWorkItem(ReaderStatusWorkItemIds.ReCheckingENTSessionNoLicence, "Re-checking option", "Signed in.", "Signed in, but no licence.", null, WorkItemStage.Ready));
        WorkItemLifecycleManager.Current.Signaling(ReaderStatusWorkItemIds.ReCheckingENTSessionNoLicence);
        TrackAction(NoLicenceAction.Retry, NoLicenceOutcome.Attempted);
        // Fire-and-forget. The re-check row stays signalled here, and this handler never ends it.
        _ = RefreshAuthenticationState();
    }

    // ADR 0044 (Q67.A): the deliberate exit from this unrecoverable state —
    // Loop's R12 forced sign-out, kept (now user-initiated) past Loop's removal,
    // parallel to Loop's remove-account path. Deliberately NO item END here:
    // the page tears the session down and leaves, so the statusline row freezes
    // at its last beat — matching Loop's deleteAccount, which never ends
    // anything (the app terminates).
    private async void OnSignOut(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Both "Use a different account" and "Sign out" are wired to this handler.
        WorkItemLifecycleManager.Current.Queue(new ReaderStatusWorkItem(ReaderStatusWorkItemIds.SigningOutOfNoLicence, "Signing Out", "Signed in.", "Signed in, but no licence.", null, WorkItemStage.Ready));
        WorkItemLifecycleManager.Current.Signaling(ReaderStatusWorkItemIds.SigningOutOfNoLicence);

        // Awaited first, so the launch flag is cleared and the exit is settled only after the
        // session is gone. If it throws, the steps below are skipped.
        await _auth.SignOutAsync();
        // The session is gone → the ADR 0031 reader-cannot-act settle is
        // moot, but this handler's contract still requires it be gone
        // before leaving (the intent/settle pair always completes).
        App.EntitledOnLaunch = false;
        ReaderDecisionRoleRouting.HandleExitAttempt();
        TrackAction(NoLicenceAction.Leave, NoLicenceOutcome.Attempted);
        // Navigates only after the telemetry event has been queued, so the Leave attempt is always
        // tracked before the page goes away.
        Frame.Navigate(typeof(SignInPage));
    }
}
