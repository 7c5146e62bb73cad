/*
 * Holds the observable state behind the app shell: the selected section, the unread-notification
 * and unfinished-recording counts, the user's email and family name, the AI offline notice, the
 * term-list nudge and the trial or preview interstitial. The DispatcherQueue is captured when the
 * view model is constructed. Any update that can arrive from another thread is written directly
 * when already on that queue's thread and queued to it otherwise. The constructor renders the
 * initial state and subscribes to the AI fallback signal. BeginDeferredInitialization then starts
 * the profile and reading-date loads and refreshes both counts, and it does this once only.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.Events;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Store;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Core.Tiering;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

    /// <summary>
    /// Drives the app shell. The nav content switches on SelectedSectionIndex.
    /// </summary>
    public partial class ShellViewModel : ObservableObject
    {
        /// <summary>
        /// Optional services are resolved on demand with GetService, which yields null when a
        /// service is not registered, so each use is null-conditional.
        /// </summary>
        private readonly IServiceProvider _services;
        private INotificationRepository? _notifications;
        private IUserRepository? _users;
        private IUnfinishedRecordingStore? _recordings;
        private IReadingAnalysisRegistry? _analyses;
        private ICurrentUserContext? _user;
        private readonly AlmeBex.Core.Tiering.ITierService _tier;
        /// <summary>
        /// Bound properties are changed on this queue's thread, which is the thread that
        /// constructed the view model.
        /// </summary>
        private readonly DispatcherQueue _ui;
        /// <summary>
        /// Set to 1 atomically by the first call to BeginDeferredInitialization.
        /// </summary>
        private int _deferredStarted;

        [ObservableProperty]
        private int selectedSectionIndex;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasUnreadNotifications))]
        private int unreadNotificationCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasUnfinishedRecordings))]
        private int unfinishedRecordingCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasUserEmail))]
        private string? userEmail;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFamilyName))]
        private string? familyName;

        /// <summary>
        /// Recomputed through NotifyPropertyChangedFor: a count of 3 gives true, and 0 gives false.
        /// </summary>
        public bool HasUnreadNotifications => UnreadNotificationCount > 0;
        public bool HasUnfinishedRecordings => UnfinishedRecordingCount > 0;

        /// <summary>
        /// An email of only spaces counts as absent, just like null or empty.
        /// </summary>
        public bool HasUserEmail => !string.IsNullOrWhiteSpace(UserEmail);
        public bool HasFamilyName => !string.IsNullOrWhiteSpace(FamilyName);

        /// <summary>Text for the offline-fallback notice on AI exercises; null
        /// when the model replied and there is nothing to show.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasAiFallbackNotice))]
        private string? aiFallbackMessage;

        /// <summary>
        /// Only null hides the notice, so an empty message still shows it.
        /// </summary>
        public bool HasAiFallbackNotice => AiFallbackMessage is not null;

        /// <summary>One-click dismissal of the offline-fallback notice. Clears
        /// the model's fallback signal too, so the next AI exercise starts clean.</summary>
        [RelayCommand]
        private void DismissAiFallbackNotice()
        {
            // The shared fallback signal is cleared before the local text; without a registered
            // spend-cap state only the local notice goes away.
            _services.GetService<AlmeBex.Core.Ai.IAiSpendCapState>()?.Clear();
            AiFallbackMessage = null;
        }

        public string AiFallbackTitle => "AI coach is offline";

        /// <summary>
        /// May be raised off the UI thread; copying the message into a local makes the queued
        /// lambda use the value from the moment the signal was raised.
        /// </summary>
        private void OnAiFallback(AlmeBex.Core.Ai.AiFallbackNotice notice)
        {
            var text = notice.Message;
            if (_ui.HasThreadAccess) AiFallbackMessage = text;
            else _ui.TryEnqueue(() => AiFallbackMessage = text);
        }

        [ObservableProperty]
        private bool hasTermListNudge;
        private AlmeBex.Services.LocalTermListNudgeStore? _termListStore;

        [ObservableProperty]
        private bool hasTrialEnding;

        [ObservableProperty]
        private string? trialEndingTitle;

        [ObservableProperty]
        private string? trialEndingMessage;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTrialEndingAction))]
        private TrialEndingNotice? trialEnding;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTrialEndingAction))]
        [NotifyPropertyChangedFor(nameof(TrialEndingAction))]
        private bool isExamplePreview;

        public string TermListNudgeTitle => "Keep a term list";
        public string TermListNudgeMessage => "Add the words you look up to a term list and review them side by side while you read.";
        public string TermListNudgeAction => "Open term lists";

        [RelayCommand]
        private void DismissTermListNudge()
        {
            // Dismissal is recorded only when an auth service exists and its Uid is non-null, yet
            // the nudge is refreshed either way.
            if (_services.GetService<IAuthService>()?.Uid is { } family) _termListStore?.RecordDismissed(family, DateTimeOffset.UtcNow);
            RefreshTermListNudge();
        }

        /// <summary>
        /// The action button shows during a preview or whenever a notice is set; outside a preview
        /// its label reads "Upgrade".
        /// </summary>
        public bool HasTrialEndingAction => IsExamplePreview || TrialEnding is not null;
        public string TrialEndingAction => IsExamplePreview ? "Start my trial" : "Upgrade";

        private void PublishExamplePreview(bool spent)
        {
            if (_ui.HasThreadAccess) Show(spent); else _ui.TryEnqueue(() => Show(spent));
            void Show(bool s)
            {
                // TrialEnding is assigned first because Title and Message are read from it, and
                // HasTrialEnding comes last so the notice appears already filled.
                TrialEnding = AlmeBex.Services.ExamplePreviewTracker.BuildNotice(s);
                IsExamplePreview = true;
                TrialEndingTitle = TrialEnding.Title;
                TrialEndingMessage = TrialEnding.Message;
                HasTrialEnding = true;
            }
        }

        /// <summary>Brings the interstitial back once the preview lapses, without
        /// a restart: the tracker raises OnChanged on lapse, which this shell is
        /// subscribed to.</summary>
        private void WatchForPreviewLapse(AlmeBex.Services.ExamplePreviewTracker preview)
        {
            // The handler uses only this local, the tracker and the vm argument, and never this.
            var ui = _ui;
            var weak = new AlmeBex.Core.Events.WeakHandler<ShellViewModel>(this);
            weak.Subscribe(nameof(AlmeBex.Services.ExamplePreviewTracker.OnChanged),
                handler => preview.OnChanged += handler,
                handler => preview.OnChanged -= handler,
                (vm, a, b) =>
                {
                    void Apply()
                    {
                        // Does nothing while the tracker declines the welcome offer.
                        if (!preview.ShouldShowWelcomeOffer()) return;
                        // A pool thread waits 8000 ms before queuing the publish, so HasSpent is
                        // read on the UI thread after the delay, not when the lapse was raised.
                        _ = Task.Run(() => { Thread.Sleep(8000); ui.TryEnqueue(() => vm.PublishExamplePreview(preview.HasSpent)); });
                    }
                    if (ui.HasThreadAccess) Apply(); else ui.TryEnqueue(Apply);
                });
        }

        public string TrialEndingTier
        {
            get; private set
            {
                // SetProperty returns true only when the value differs, and only then is
                // TrialEndingAction re-announced.
                if (SetProperty(ref field, value)) OnPropertyChanged(nameof(TrialEndingAction));
            }
        }

        [RelayCommand]
        private void DismissTrialEnding()
        {
            // IsExamplePreview is left unchanged, so during a preview HasTrialEndingAction stays
            // true after this runs.
            HasTrialEnding = false;
            TrialEndingTier = null!;
            TrialEnding = null;
        }

        public ShellViewModel(IServiceProvider services)
        {
            _services = services;
            // GetForCurrentThread returns null on a thread without a dispatcher queue; the null
            // checks below then leave both counts at 0.
            _ui = DispatcherQueue.GetForCurrentThread();
            _tier = services.GetRequiredService<AlmeBex.Core.Tiering.ITierService>();
            _termListStore = new AlmeBex.Services.LocalTermListNudgeStore();
            UnfinishedRecordingCount = _ui?.HasThreadAccess == true ? RenderUnfinishedRecordings() : 0;
            UnreadNotificationCount = _ui?.HasThreadAccess == true ? RenderPackState() : 0;
            RenderTrialEnding();
            RenderTermListNudge();
            var aiFallback = services.GetService<AlmeBex.Core.Ai.IAiSpendCapState>();
            // Subscribing before reading Pending means a notice raised earlier still appears; with
            // no spend-cap state the message stays null.
            aiFallback?.SubscribeWeakly(OnAiFallback);
            AiFallbackMessage = aiFallback?.Pending;
        }

        /// <summary>Begins the post-shell initialization exactly once.</summary>
        public void BeginDeferredInitialization()
        {
            // Exchange returns the previous value: the first caller sees 0 and continues, and
            // every later caller, concurrent or not, sees 1 and returns.
            if (Interlocked.Exchange(ref _deferredStarted, 1) != 0) return;
            // Persistence and synchronization failures are owned by their
            // repositories and stores. The shell remains usable from local
            // cached data.
            _ = LoadReadingDatesAsync();
            // Both loads are started without awaiting, so the count refreshes below run while they
            // are still in progress.
            _ = LoadProfileAsync();
            RefreshUnread();
            RefreshUnfinishedRecordings();
        }

        /// <summary>Re-read the unread-activity count after a read or resolve.</summary>
        public void RefreshUnread()
        {
            // Writes directly on the UI thread and otherwise queues the same assignment;
            // RefreshUnfinishedRecordings follows the same pattern.
            if (_ui.HasThreadAccess) UnreadNotificationCount = RenderPackState();
            else _ui.TryEnqueue(() => UnreadNotificationCount = RenderPackState());
        }

        public void RefreshUnfinishedRecordings()
        {
            if (_ui.HasThreadAccess) UnfinishedRecordingCount = RenderUnfinishedRecordings();
            else _ui.TryEnqueue(() => UnfinishedRecordingCount = RenderUnfinishedRecordings());
        }
    }
