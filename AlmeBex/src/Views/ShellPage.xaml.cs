using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Security;
using AlmeBex.Services;
using AlmeBex.Views;
using Velbelor.Telemetry;

namespace AlmeBex.Views;

#if __IOS__
[Foundation.Register]
#endif
public sealed partial class ShellPage : Page
{
    // ── NavigationView pane scroll cue ────────────────────────────────────
    // On a kid's phone one-handed use glides the menu up/down blind. Whether
    // the menu scrolls is invisible until the thumb finds it, so while the
    // pane is scrolled partway we overlay a soft fade on the edge holding
    // more: top edge below, bottom edge above. It ghosts in with a
    // fingerprint hop in the direction there is left to scroll, then holds
    // still — at rest it is the refined fade and nothing competing with the
    // drawer. Panel chrome, no per-item logic: the token colours, spacing and
    // motion all live in ThemeResources (menu-scroll-*).
    private ScrollViewer? _menuScroller;
    private Grid? _menuScrollCue;
    private LinearGradientBrush? _menuScrollCueFade;
    private bool _menuScrollCueRetryHooked;
    private long _menuScrollCueRetryStarted;
    private DispatcherTimer? _menuScrollCueRetryTimer;
    /// <summary>
    /// Upper bound for the retry loop, measured from the moment polling starts.
    /// </summary>
    private const long MenuScrollCueRetryWindowMs = 30000;
    // ── Menu-drawer scrim ──────────────────────────────
    // When the pane is expanded it floats OVER the content (DisplayMode="Overlay")
    // rather than pushing it aside. The bug: the content still renders in the
    // status-bar/notch strip and the pane itself only starts BELOW that strip
    // (NavigationView's InGlobalStrip mode keeps the pane header/content clear of
    // the safe area). Result on a phone with notch + rounded corners: an expanded
    // menu floats with raw, un-dimmed content showing down that strip.
    //
    // NavigationView doesn't draw a scrim, so we overlay one ourselves: while the
    // pane is OPEN, a dim fill covers exactly the status-bar/notch strip
    // (0 .. SafeArea.Top) and does NOT start on the pane — then off it goes the
    // instant the pane is dismissed. We listen to the NavigationView's own
    // PaneOpened/PaneClosed events (plus the SafeArea.InsetsChanged that re-anchors
    // the strip as the inset changes) rather than the CompactModeThresholdWidth we
    // use elsewhere, so the hook tracks the pane's REAL open state.
    private const double DrawerScrimAlpha = 0.5; // token: overlays-alpha-menu-drawer-scrim
    // The ShellPage's original Background (header/footer/side strips) + a flag so
    // we can hand it back when the in-page reading playground drops its tan. The
    // Background swap there is otherwise prop-fluent-ignored.
    private Brush? _themePageBackground;
    /// <summary>
    /// Pre-loads the Whisper model in a low-priority background task after sign-in so
    /// the first page in the app that uses speech doesn't pay the model-load stall
    /// (was ~10 seconds when OralReadingPage was the first user of LocalAsrService).
    /// Tries every installed model in increasing-size order: small (base, ~218MB) is
    /// instant on first warm; large (~1.4GB) is the better default for accented adult
    /// voices but takes meaningfully longer to load. Warming both means OralReading
    /// hits whichever the user's preference is without a fresh stall.
    /// </summary>
    // Session-scoped tracker: returns the LAST UID we warmed for, or
    // null if we've never warmed in this process. Holds across sign-
    // out/sign-in WITHIN the process so we don't re-run the warm-up
    // for the same person — but a DIFFERENT uid warms fresh, which
    // matters for a shared-kiosk env where accounts switch here.
    private static string? _speechWarmedForUser;
    /// <summary>
    /// The warmed-uid field is static and shared by every ShellPage instance, so reads and writes
    /// go through this lock.
    /// </summary>
    private static readonly object SpeechWarmGate = new();
    private readonly ILogger<ShellPage> _logger;
    private readonly Velbelor.Telemetry.IVelbelorTelemetry _telemetry;
    private readonly AlmeBex.Services.IDeepLinkNavigator _deepLinks;
    private readonly AlmeBex.Core.Security.IAppLockService _appLock;
    private readonly AlmeBex.Core.CloudBackend.Marketing.IMarketingConsentService _marketingConsent;
    private readonly AlmeBex.Services.IMarketingPromptSettings _marketingPrompt;
    private readonly AlmeBex.Services.IAppWebHandoffLauncher _handoffLauncher;

    /// <summary>
    /// Returns straight away; all loading happens on the thread pool. The gate below decides per
    /// process and per uid whether anything starts at all.
    /// </summary>
    private void WarmUpSpeechModel()
    {
        // Skip during UI tests — the WhisperService loads a 500+ MB
        // native model from the iCloud-visible Application Support
        // directory, which on test devices has shown to revert
        // pragma-loaded content into a black screen / Virtual-CPU
        // alert pane. Warming the model isn't necessary for tests
        // anyway (OralReading still loads on demand the first time
        // it's opened).
        if (AlmeBex.TestHooks.IsUiTestMode) return;

        // Snapshot UID up-front on the calling thread so the background
        // task + the spot-check below agree; don't re-call CachedSession
        // from inside the async lambda (Task.Run schedules onto a thread
        // pool where the cache read should still hit, but pinning it
        // here is cheaper to reason about).
        var uid = ServiceLocator.GetRequiredService<AlmeBex.Core.CloudBackend.Auth.IAuthService>().CurrentUser?.Id.ToString();

        // The check and the write share one critical section, so two calls for the same uid start
        // only one warm-up. A null uid (no cached session) equals the initial null, so with no
        // session nothing is warmed.
        lock (SpeechWarmGate)
        {
            // Already warmed for THIS user in this process → skip.
            // The natural sign-out→sign-in for the same kid keeps the
            // warm model loaded, so paying the 10s+ stall again would
            // be wasted work. A DIFFERENT uid still re-warms so a
            // shared-kiosk account switch doesn't pre-load someone
            // else's per-account-floor model.
            if (_speechWarmedForUser == uid)
            {
                _logger.LogDebug("Speech model already warmed this session for '{Uid}'; skipping", uid ?? "<anon>");
                return;
            }
            // Recorded before the background work runs, so a warm-up that later fails is not
            // retried for this uid in this process.
            _speechWarmedForUser = uid;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Blocking stays on the thread pool and must not delay the
                // first frame.
                var grants = ServiceLocator.GetRequiredService<AlmeBex.Core.CloudBackend.Data.Repositories.IReaderAccessGrantRepository>();
                // The grant cache is refreshed when it is stale or lacks coverage. The refresh is
                // queued onto the UI dispatcher and its task is discarded, so its failures are not
                // seen here.
                if (GrantedReaderCache.IsStale(grants.Cached)
                    || !GrantedReaderCache.HasCoverage(grants.Cached))
                {
                    try
                    {
                        // With no DispatcherQueue the refresh is skipped silently, and speech
                        // warm-up carries on either way.
                        DispatcherQueue?.TryEnqueue(() => _ = GrantedReaderCache.RefreshAsync(grants));
                    }
                    catch
                    {
                        // ignore
                    }
                }

#if __IOS__
                // The on-device Whisper models and the start-audio choice belong to the Apple heads;
                // the desktop recognises through the speech server and warms nothing up front.
                // Awaited inside the outer try, so an exception from resolving services or loading
                // a model reaches the catch below.
                await Task.Run(() =>
                {
                    var books = ServiceLocator.GetRequiredService<AlmeBex.Core.CloudBackend.Data.Repositories.IBookRepository>();
                    // Only books that are both "reading" and a starting point count toward the
                    // start-audio choice.
                    var startBooks = PerformanceTiming.Measure(
                        "SpeechWarmup.ListStartBooks",
                        () => books.Cached.Where(b => b.ReadingStatus == "reading" && b.IsStartingPoint).ToList());
                    var choice = AlmeBex.Services.AppSettings.GetStartAudioChoice(
                        uid,
                        book => AlmeBex.Services.AppSettings.ShouldAutoStartBook(startBooks, book, uid));
                    _logger.LogDebug(
                        "SpeechWarmup.ResolveStartAudio: {Ms}ms (booksCached={Count})",
                        PerformanceTiming.LastEntry?.ElapsedMs ?? 0,
                        books.Cached.Count);

                    var asr = ServiceLocator.GetRequiredService<AlmeBex.Services.IAsrService>();
                    var ready = asr.ListReadyModels();
                    // Runs before the empty check, so client features are prepared even when no
                    // model is installed.
                    asr.PrepareClientFeatures();
                    if (ready.Count == 0)
                    {
                        _logger.LogDebug("Speech warm-up: no Whisper model installed; skipping");
                        return;
                    }

                    // Models load one after another in the order ListReadyModels returns. Each
                    // load is timed against a 1000 ms threshold.
                    foreach (var model in ready)
                    {
                        // Smart and Premium are warmed only when the start-audio choice is
                        // GeminiTts. Every other ready model is always warmed.
                        if ((model == AlmeBex.Core.Services.WhisperModel.Smart || model == AlmeBex.Core.Services.WhisperModel.Premium)
                            && choice != AlmeBex.Services.StartAudioChoice.GeminiTts)
                        {
                            _logger.LogDebug("Speech warm-up: skipping {Model} because Zen Tutor premium is off", model);
                            continue;
                        }

                        _logger.LogInformation("Speech warm-up: preloading {Model}", model);
                        PerformanceTiming.Measure(
                            "SpeechWarmup.InitModel",
                            new PerformanceTiming.Field("model", model.ToString()),
                            () => asr.InitAsync(model),
                            thresholdMs: 1000);
                    }
                });
#endif
            }
            catch (Exception ex)
            {
                // Logged only at debug level. Because the uid was already recorded, the next
                // Loaded for the same uid will not try again.
                _logger.LogDebug(ex, "Speech warm-up skipped (no library, no network, etc.)");
            }
        });
    }

    /// <summary>
    /// First-run App Lock offer for kid profiles: after sign-in, a friendly
    /// one-time sheet asks whether a "who's this for?" PIN should be set up.
    /// Lock Now stays available either way.
    /// </summary>
    private void MaybePromptAppLockSetup()
    {
        if (AlmeBex.TestHooks.IsUiTestMode) return;
        // The dispatcher handler returns void, so this async lambda runs as async void. The
        // try/catch is what keeps a failed prompt from escaping as an unhandled exception on the
        // UI thread.
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await AlmeBex.Views.AppLockSetupPrompt.MaybeShowAsync(
                    Content.XamlRoot, _logger);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "App Lock setup prompt failed");
            }
        });
    }

    /// <summary>
    /// First-run informed opt-in: after sign-in, a brief sheet asks for
    /// marketing consent, starting from the account's current consent state.
    /// </summary>
    private void MaybePromptMarketingConsent()
    {
        if (AlmeBex.TestHooks.IsUiTestMode) return;
        // Async void like the App Lock prompt, with the same reason for the catch. Both are
        // enqueued from Loaded, App Lock first.
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // The current state is fetched before the sheet opens, so it starts from the
                // account's stored choice. If that fetch fails, no sheet is shown.
                var state = await _marketingConsent.GetAsync();
                await AlmeBex.Views.MarketingConsentPrompt.MaybeShowAsync(
                    Content.XamlRoot, _logger, _marketingConsent, state);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Marketing consent prompt failed");
            }
        });
    }

    // Bottom-drawer header for the current page: its menu title plus, for
    // drill-downs, a peeled nav.Back to the hub the page was opened from.
    // Titles are lang-aware label keys (the menu prop convention).
    // The pane's compact-mode header hides inside the drawer, so this is the
    // only page title a ≤386px handset can see (a full title on a kid's phone
    // is exactly why the old in-page back/title header was deleted).
    private static readonly System.Collections.Generic.Dictionary<string, string> PageTitleKeys = new()
    {
        ["ContentGridPage"]        = "Menu_ContentGrid",
        ["SettingsPage"]           = "Settings_Title",
        ["ProgressPage"]           = "Menu_Progress",
        ["CatalogPage"]            = "Menu_Catalog",
        ["FamilyMembersPage"]      = "Menu_Subprofiles",
        ["CompositionCheckerPage"] = "Menu_Composition",
        ["ExplainWorksheetPage"]   = "Menu_ExplainWorksheet",
        ["CheckReadingPage"]       = "Menu_CheckReading",
        ["ListeningQuizPage"]      = "Menu_Listening",
        ["OrallyPage"]             = "Menu_OralPractice",
        ["AskJasKapatinPage"]      = "Menu_AskJasKapatin",
        ["CloudLibraryPage"]       = "Menu_CloudLibrary",
        ["BookEditorPage"]         = "Menu_BookEditor",
        ["SpellingHubPage"]        = "Menu_SpellingHub",
        ["HelpPage"]               = "Menu_Help",
        ["TeacherReadersPage"]     = "Menu_TeacherReaders",
        ["WordListPage"]           = "Menu_WordList",
        ["SpellingProgressPage"]   = "Menu_SpellingProgress",
        ["InboxPage"]              = "Shell_Inbox",
        ["NotificationsPage"]      = "Shell_Notifications",
        ["SignatureChildHomePage"] = "Dashboard_Reading",
        ["StartingPointPage"]     = "Menu_Starting",
        ["StartingActorPickerPage"] = "Actor_Header_Pick_Title",
    };

    // Fixed page family: dashboard/menu/placeholder —
    // these only navigate the root; the system SwipeBack gesture applies at
    // the root instead, so they get no header, no back button, no backstack.
    // MenuPage is the detection seam — sorter/decks are root destinations.
    private Type? _headerPageType;
    private object? _headerParameter;
    // Every page except the root dashboard gets the header + back button.
    // A 0-entry stack reaching a non-root page is an illegal state (root is
    // the only page that pushes nothing) and is caught downstream by the
    // WindowingPageStack/SystemBackGesture crash handlers — the back button
    // stays functional instead of hiding behind a permanently-false ternary.
    private const bool ShowsHeaderBackArrow = true;
    private System.Windows.Input.ICommand? _headerBackCommand;
    private bool _syncingSelection;
    private bool _landed;
    private bool _openingHelp;
    // Invalidates an in-flight "one nav action then close" navigation when the
    // user re-opens the drawer — a stale close timer / PaneClosed must not
    // collapse the re-opened drawer or navigate with no live click behind it.
    private int _menuNavGeneration;
    private readonly AlmeBex.Core.Navigation.MenuNavigationBackStack _menuBackStack;
    private readonly BackStackPageRelease _backStackRelease;
    private readonly DepartedPageTeardown _departedPages;
    private bool _systemBackHooked;
    // Settings→Help: the page asked to open Help, but the drawer's own close
    // animation (CloseOnSelect) fights a concurrent navigation — its swap
    // landed, then a delayed visual-collapse phase un-did it. So the page
    // ASKS, the SHELL decides: the visit RIDES the next menu close (PaneClosed
    // fires only after the animation settled = a clean fresh frame), with a
    // short-delay fallback when nothing closes the pane first. Either route
    // runs on the freshly-closed drawer — the cross-platform path the
    // device/simulator cycle proved.
    public ShellPage()
    {
        this.InitializeComponent();
        // BackStackTrace hook (after InitializeComponent — the supplier reads
        // ContentFrame; same stream as ThemeGate/FocusTrail).
        ShellBreadcrumbs.Install(ContentFrame);
        // Captured right after InitializeComponent, before anything swaps it, so it holds the
        // Background set in XAML.
        _themePageBackground = Background;
        _logger = ServiceLocator.GetRequiredService<ILogger<ShellPage>>();
        _telemetry = ServiceLocator.GetRequiredService<Velbelor.Telemetry.IVelbelorTelemetry>();
        _deepLinks = ServiceLocator.GetRequiredService<AlmeBex.Services.IDeepLinkNavigator>();
        _appLock = ServiceLocator.GetRequiredService<AlmeBex.Core.Security.IAppLockService>();
        _marketingConsent = ServiceLocator.GetRequiredService<AlmeBex.Core.CloudBackend.Marketing.IMarketingConsentService>();
        _marketingPrompt = ServiceLocator.GetRequiredService<AlmeBex.Services.IMarketingPromptSettings>();
        _handoffLauncher = ServiceLocator.GetRequiredService<AlmeBex.Services.IAppWebHandoffLauncher>();
        // Logged-out lock screen: ANY input wakes it.
        this.PointerPressed  += OnAnyUserInput;
        this.KeyDown         += OnAnyUserInput;
        NavView.PaneOpened += (s, a) => { UpdateSafeAreaScrim(); UpdateVersionFooterOrientation(); };
        // Reactive colour attach: the pane shows (PaneDisplayMode top↔left as
        // the window crosses the 520px layout breakpoint) and collapses to
        // OpenPaneLength (one click = one item) — attach the instant it
        // exists, not on the next press.
        NavView.RegisterPropertyChangedCallback(
            Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayModeProperty, OnPaneStateChanged);
        NavView.RegisterPropertyChangedCallback(
            Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpenProperty, OnPaneStateChanged);
        Loaded += OnShellLoaded;
        DrawerScrimLayer.SetSafeArea(this);
        NavView.PaneClosed += (_, _) => { UpdateSafeAreaScrim(); UpdateVersionFooterOrientation(); };
        ContentFrame.Navigated += OnContentFrameNavigated;
        _backStackRelease = new BackStackPageRelease(log: $"shell:{AlmeBex.Core.Logging.App.GroupTag(_logger)}");
        // A page that departed through a NO-BACKSTACK transition
        // strands its still-live subscriptions and off-screen sign-in redirects
        // (LoginPage's mid-paint plant of a new account's cloud — the cross-
        // account learning-history leak). Release it once it has actually left.
        _departedPages = new DepartedPageTeardown(() => ContentFrame);
        _menuBackStack = new AlmeBex.Core.Navigation.MenuNavigationBackStack();
    }

    /// <summary>
    /// Only the first call does anything: it hooks one Loaded handler. Later calls return at once,
    /// and the handler runs on later Loaded events, not the one in progress.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AttachMenuScrollCue()
    {
        // One Loaded event is the whole game (Uno/UWP CompositionCanvas trap):
        // ScrollViewer.Loaded and
        // NavigationView.PaneOpened both fire on an already-loaded shell, so
        // stacking handlers would double-attach and replay regardless of route.
        if (_menuScrollCueRetryHooked)
            return;

        // Set before subscribing, so the call inside the handler returns at once instead of
        // stacking another Loaded handler.
        _menuScrollCueRetryHooked = true;
        Loaded += (_, _) =>
        {
            AttachMenuScrollCue();
            if (_menuScroller is not null)
            {
                StopMenuScrollCueRetry();
                return;
            }

            // The polling fallback is used only under the tablet UI test hook. Elsewhere a missing
            // scroller waits for the next Loaded.
            if (AlmeBex.TestHooks.IsTabletUiTest)
                StartMenuScrollCueRetry();
        };
    }

    /// <summary>
    /// Does nothing while a timer exists. It polls every 100 ms until the scroller is found or 30 s
    /// pass, roughly 300 attempts at most.
    /// </summary>
    private void StartMenuScrollCueRetry()
    {
        if (_menuScrollCueRetryTimer is not null)
            return;

        // TickCount64 counts milliseconds since boot and does not wrap, so the elapsed subtraction
        // never goes negative.
        _menuScrollCueRetryStarted = System.Environment.TickCount64;
        var timer = new DispatcherTimer();
        timer.Interval = System.TimeSpan.FromMilliseconds(100);
        timer.Tick += (_, _) =>
        {
            AttachMenuScrollCue();
            if (_menuScroller is not null ||
                System.Environment.TickCount64 - _menuScrollCueRetryStarted > MenuScrollCueRetryWindowMs)
            {
                StopMenuScrollCueRetry();
            }
        };
        _menuScrollCueRetryTimer = timer;
        timer.Start();
    }

    private void StopMenuScrollCueRetry()
    {
        var timer = _menuScrollCueRetryTimer;
        if (timer is null)
            return;

        // Cleared before stopping, so a later StartMenuScrollCueRetry opens a fresh window instead
        // of returning early.
        _menuScrollCueRetryTimer = null;
        timer.Stop();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateMenuScrollCueColour()
    {
        if (_menuScroller is not null && _menuScrollCue is not null)
            UpdateMenuScrollCue();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnPaneStateChanged(Microsoft.UI.Xaml.DependencyObject sender, Microsoft.UI.Xaml.DependencyProperty dp)
    {
        AttachMenuScrollCue();
        UpdateVersionFooterOrientation();
    }

    // Flat drawer footer: the "AlmeBex" wordmark sits flat in the
    // menu: long edge vertical in portrait, and "perpendicular" (long edge
    // horizontal, so the wordmark names itself) when the phone rests sideways
    // or the drawer opens into the wide region.

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateVersionFooterOrientation()
    {
        if (VersionFooterRotate is null || VersionFooter is null) return;
        // Before layout both sizes are 0, which counts as portrait. For example, 844 by 390 is
        // sideways, while 390 by 844 is not.
        bool sideways = ActualWidth > 0 && ActualHeight > 0 && ActualWidth > ActualHeight;
        // Counts only while the pane is open. With an open pane of length 320 the wordmark lies
        // flat, and with 160 or less it stays rotated.
        bool wide = NavView.IsPaneOpen && NavView.OpenPaneLength > 160;
        // 90 degrees turns the wordmark to run vertically, which is why it is then centred rather
        // than left-aligned.
        VersionFooterRotate.Angle = (sideways || wide) ? 0 : 90;
        VersionFooter.TextAlignment = (sideways || wide)
            ? Microsoft.UI.Xaml.TextAlignment.Left : Microsoft.UI.Xaml.TextAlignment.Center;
    }

    private static bool IsMobileHead
    {
        get
        {
            // Android-head authority over the UWP fallback — the single
            // convention Theme.TacticalMode documents:
            //   * Android head        → ALWAYS mobile, tablets included.
            //                           Tablets are mobile phones that kids use;
            //                           the inline-sidebar form is desktop-only.
            //                           (Prior UWP-fallback shapes masked real
            //                           test failures.)
            //   * UWP head (iOS/desktop)
            //       PlatformService.DeviceType == Mobile → true  (iPhone)
            //       PlatformService.DeviceType == Tablet → false (iPad)
            //       Theme.TacticalMode / platform fallback → iOS/macOS = mobile
            if (PlatformService.Instance.IsAndroidHead) return true;

            var dt = PlatformService.Instance.DeviceType;
            // An explicit device type decides first. Only an unknown type falls through to
            // TacticalMode or the iOS/macOS check.
            if (dt == PlatformService.DeviceTypes.Mobile) return true;
            if (dt == PlatformService.DeviceTypes.Tablet) return false;
            return Theme.TacticalMode
                || PlatformService.Instance.IsiOS()
                || PlatformService.Instance.IsmacOS();
        }
    }
    // SafeArea wiring — same route as Dashboard handhelds. All cross-platform
    // mounts use it alone; no spike branch is allowed to pad a platform.
    // (Established 2026-05-21 on Dashboard, re-mounted unconditionally
    // 2026-05-23 after the page-agnostic measurement survey proved the
    // earlier "safe elsewhere" claim and left ThemeResources fallbacks as
    // the de-padding spike's Box 3.)

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnShellLoaded(object sender, RoutedEventArgs e)
    {
        WireSafeAreaScrim();
        AttachViewModel();
        // The scroll fade attaches on the pane landing. Guarded like
        // UpdateMenuScrollCue ($KV shipped log: PaneContentGrid is null here).
        if (IsMenuPaneLaidOut)
            UpdateMenuScrollCue();
        SafeAreaStatusBar.WireRestoreOnShow(NavView);
        // Subscribed before the latched link is read, so a link opened after this point still
        // arrives through the event.
        _deepLinks.SetRouter(NavigateDeepLink);
        // A link the app was started with goes the way a tapped push's link goes.
        if (App.LaunchLink is { } launchLink)
        {
            App.LaunchLink = null;
            _deepLinks.HandlePushOpen(new Dictionary<string, string> { [DeepLinkParser.PushDataKey] = launchLink });
        }
        // Fire-and-forget: Loaded does not wait for landing and never sees its result.
        _ = ShellLandingFirer.FireIfReadyAsync();
        UpdateSystemBackHook();

        WarmUpSpeechModel();
        AlmeBex.Services.Editing.BookEditorWarmup.Begin(App.Services);
        // First-run App Lock prompt (kid profiles).
        MaybePromptAppLockSetup();
        // Informed-opt-in prompt (marketing consent, first real content).
        MaybePromptMarketingConsent();
        // Course references the admin should know about (ended commitment,
        // duplicate course) are loaded in the background and shown as a card.
        _ = AlmeBex.Views.Dashboard.CourseOverlapNotice.RefreshAsync(DispatcherQueue);
        // A hall card's "switch to that student" returns here.
        AlmeBex.Services.HallSwitchPrompt.TryConsumePending();
        // The empty catch swallows any failure here, so telemetry setup never blocks the steps
        // after it.
        try
        {
            var sw = Stopwatch.StartNew();
            var session = ServiceLocator.GetRequiredService<AlmeBex.Core.CloudBackend.Auth.IAuthService>().CurrentUser;
            if (session is not null)
            {
                // A missing email is sent to telemetry as an empty string, never null.
                var email = session.Username ?? "";
                // The tier comes from the subscription service's display name. If that is null, it
                // is "Premium" only when the mirror shows family coverage with a covering parent
                // id; otherwise it is null.
                var tier = ServiceLocator.GetService<AlmeBex.Core.Subscription.ISubscriptionService>()?.GetCurrent()?.DisplayName
                        ?? ((AlmeBex.Core.CloudBackend.Data.CloudMirror.Subscription?.IsFamilyCovered == true
                            && AlmeBex.Core.CloudBackend.Data.CloudMirror.Subscription?.CoveringParentUserId is not null)
                            ? "Premium"
                            : null);
                _telemetry.SetUser(session.Id.ToString(), email, tier);
                _ = _telemetry.TrackEventAsync("auth.session.restored", absoluteLatencyMs: sw.ElapsedMilliseconds);
            }
        }
        catch { }
        // Called after the Loaded work above. Any cue attach depends on the handler this registers
        // firing on a later Loaded.
        AttachMenuScrollCue();
        UpdateVersionFooterOrientation();
        // On the Android head the menu fade colour is neither synced nor re-synced.
        if (!PlatformService.Instance.IsAndroidHead)
        {
            AlmeBex.Theme.ElementGradient.SyncMenuFadeColor(NavView);
            // Reactive from here on: the theme lands AFTER Loaded by design
            // (hybrid "theme own/ headerBackground"), the menu pane shows and
            // hides at the compact breakpoint, and a fade attached while the
            // menu was closed used to sit Collapsed forever. Delegated to the
            // shared helper (no-op while collapsed).
            AlmeBex.Theme.ElementGradient.WireMenuFadeResync(NavView);
        }
        NavView.PaneTitle = "";
    }
}
