/*
 * Builds the settings page state from the services passed in, then fills each section from its
 * service once LoadAsync runs. The constructor stores services and decides which sections show: a
 * section needs its service, and cloud-backed ones also need configured cloud options. Each loader
 * keeps a loaded flag, and while it copies stored values into bound properties it sets a suppress
 * flag, so the property change handlers can tell a load from a user edit. After loading, those
 * handlers pass user changes to the matching service, directly or through SaveConsentAsync, which
 * reports the outcome on the section's message line.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Appearance;
using AlmeBex.Core.CloudBackend.Ai;
using AlmeBex.Core.CloudBackend.Analytics;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.CloudBackend.Marketing;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Privacy;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.CloudBackend.Worksheets;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Security;
using AlmeBex.Core.Tiering;
using AlmeBex.Core.Time;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>Construction and the loaders that fill the settings page on arrival.</summary>
public partial class SettingsViewModel
{
    // Push categories, as written on notification rows; a muted category is one the user doesn't receive.
    private const string PushCategory = "ALL";
    private const string ActivityCategory = "ACTIVITY";
    private const string CommentsCategory = "COMMENTS";
    private const string EditSuggestionsCategory = "EDIT_SUGGESTIONS";
    private const string RemindersCategory = "REMINDERS";

    /// <summary>
    /// Null when no licence service is supplied; RefreshPremiumStatusAsync then leaves the tier
    /// alone and only rebuilds the tier texts from it.
    /// </summary>
    private readonly ILicenseService? _license;

    /// <summary>
    /// The timezone catalog is shared by all instances and loaded lazily on the thread pool: the
    /// first reader of TimezoneCatalogTask.Value starts TimezoneCatalog.Load, and later readers
    /// await that same task.
    /// </summary>
    static SettingsViewModel() => TimezoneCatalogTask = new(() => Task.Run(TimezoneCatalog.Load));

    /// <summary>
    /// Only the tier service, language, logger and options are required. Any other service may be
    /// null, and a null service hides or disables its section rather than failing. Stored data is
    /// not read here; it arrives in LoadAsync.
    /// </summary>
    public SettingsViewModel(
        ITierService tierService,
        ILanguageService language,
        ILogger<SettingsViewModel> logger,
        CloudBackendOptions options,
        IAuthService? authService = null,
        ILicenseService? license = null,
        IOcrService? ocrService = null,
        ITranscriptionSettings? transcription = null,
        IInstanceModeSettings? instanceMode = null,
        IAppUpdateService? update = null,
        DiagnosticsSharing? diagnostics = null,
        IAppSettingsLauncher? appSettings = null,
        ITextToSpeechService? tts = null,
        IReadAloudSpeaker? speaker = null,
        ICloudTtsService? cloudTts = null,
        IReadAloudSettings? readAloud = null,
        IReadingAppearanceSettings? readingAppearance = null,
        IAppLockService? appLock = null,
        IFamilyInviteRepository? invites = null,
        ISyncEngine? sync = null,
        IFamilyPrivacyService? privacy = null,
        IUserRepository? familyUsers = null,
        IBookRepository? books = null,
        IReadingReminderService? reminders = null,
        INotificationPrefsRepository? notificationPrefs = null,
        IWorksheetSettingsService? worksheetSettings = null,
        IReaderProfileRepository? readerProfiles = null,
        IAnalyticsConsentService? analyticsConsent = null,
        IAiConsentService? aiConsent = null,
        IMarketingConsentService? marketingConsent = null,
        IAppVersionProvider? version = null)
    {
        _tierService = tierService;
        _language = language;
        _logger = logger;
        _authService = authService;
        _license = license;
        _ocrService = ocrService;
        _transcription = transcription;
        _instanceMode = instanceMode;
        _update = update;
        _diagnostics = diagnostics;
        _appSettings = appSettings;
        _tts = tts;
        _speaker = speaker;
        _cloudTts = cloudTts;
        _readAloud = readAloud;
        _readingAppearance = readingAppearance;
        _appLock = appLock;
        _invites = invites;
        _sync = sync;
        _privacy = privacy;
        _familyUsers = familyUsers;
        _books = books;
        _reminders = reminders;
        _notificationPrefs = notificationPrefs;
        _worksheetSettings = worksheetSettings;
        // Only whether the repository was supplied is kept; it decides whether the reader-profile
        // section shows.
        _readerProfilesAvailable = readerProfiles is not null;
        _analyticsConsent = analyticsConsent;
        _aiConsent = aiConsent;
        _marketingConsent = marketingConsent;
        // Gates every cloud-backed section below: worksheet, reminders, notifications and the
        // three consent toggles.
        _cloudConfigured = options.IsConfigured;
        // Taken from the constructing thread, so the dispatcher belongs to whichever thread builds
        // the view model; on a thread without one it is null.
        _ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

        // Account
        IsSignedIn = authService?.IsAuthenticated == true;
        // The null-forgiving operator holds because IsSignedIn is only true when IsAuthenticated
        // == true, which a null service can't satisfy.
        SignedInAs = IsSignedIn ? $"Signed in as {authService!.CurrentEmail}" : "Not signed in";
        var role = authService?.CurrentRole;
        IsAdmin = role == UserRole.Admin;
        // Admin and Manager both count as family managers, and Student is the reader role. A
        // Member is neither here, though LoadFamilyAsync lists Members as profile readers.
        IsFamilyManager = role is UserRole.Admin or UserRole.Manager;
        CanManageFamily = IsFamilyManager;
        IsReaderRole = role == UserRole.Student;
        licensedPlanText = string.Empty;
        familyMembershipSummary = string.Empty;
        ManageSubscriptionText = "Manage subscription";
        FellowMembers = new();
        IncomingInvites = new();
        LinkedIdentities = new();
        LinkableProviders = new();

        // Language and reading
        Languages = language.Available;
        // The backing field is assigned instead of SelectedLanguage, so construction doesn't run
        // OnSelectedLanguageChanged and call SetLanguage. Falls back to the first language when
        // the effective tag matches none, and an empty list would throw here.
        selectedLanguage = Languages.FirstOrDefault(l => l.Tag == language.EffectiveTag) ?? Languages[0];
        ReadingSchemeOptions =
        [
            new(AutoSchemeId, "Automatic"),
            .. ReadingSchemes.All.Select(id => new ReadingSchemeOption(id, char.ToUpperInvariant(id[0]) + id[1..])),
        ];
        // Falls back to Automatic when there are no appearance settings or the stored id matches
        // no option. The backing field is set directly, so SetScheme isn't called.
        selectedReadingScheme = ReadingSchemeOptions.FirstOrDefault(o => o.Id == readingAppearance?.SchemeId) ?? ReadingSchemeOptions[0];
        ShowWorksheetSettings = worksheetSettings is not null && _cloudConfigured;
        WorksheetHelpStyleOptions =
        [
            new(WorksheetHelpStyle.Beginner, "Step by step"),
            new(WorksheetHelpStyle.Advanced, "Hints only"),
        ];
        // Readers themselves never see the profile section, and the repository must also be
        // present.
        ShowReaderProfileSection = _readerProfilesAvailable && !IsReaderRole;
        ShowReaderPicker = ShowReaderProfileSection;
        CanOpenReaderProfile = ShowReaderProfileSection;
        ProfileReaders = new();

        // Device
        ShowOcrControls = ocrService is not null;
        IsOcrInstalled = ocrService?.IsSupported == true;
        // True only when an OCR service exists but reports no support; with no service, both OCR
        // flags are false and the controls hide.
        IsOcrNotInstalled = ShowOcrControls && !IsOcrInstalled;
        CanTryInstallOcr = false;
        ocrStatus = ocrService is null ? string.Empty
            : IsOcrInstalled ? "Text recognition is ready on this device." : ocrService.UnsupportedReason ?? "Text recognition is not available.";
        ShowSpeechControls = transcription is not null;
        cloudLongTakesEnabled = transcription?.CloudLongTakesEnabled == true;
        ShowInstanceControls = instanceMode is not null;
        singleInstanceEnabled = instanceMode?.SingleInstanceEnabled == true;
        // Needs a TTS service that reports support; LoadVoicesAsync and PreviewVoiceAsync
        // dereference _tts! on the strength of this gate.
        ShowVoiceControls = tts?.IsSupported == true;
        ShowVoiceSection = ShowVoiceControls;
        AddVoicesLabel = "Reading voices";
        VoiceLanguages = new();
        ShowUpdateControls = update is not null;
        ShowShareDiagnostics = diagnostics?.IsSupported == true;
        var assembly = typeof(SettingsViewModel).Assembly;
        // Prefers the injected informational version and falls back to the assembly version; if
        // both are null the text is just "Version ".
        AppVersion = $"Version {version?.InformationalVersion ?? assembly.GetName().Version?.ToString()}";
        // Assembly.Location is empty when the app is published as a single file, and then no build
        // date is shown. Otherwise the date is the assembly file's last write time, in short date
        // form.
        BuildDate = string.IsNullOrEmpty(assembly.Location) ? string.Empty : $"Built {File.GetLastWriteTime(assembly.Location):d}";

        // Reminders and notifications
        ShowReminderSettings = reminders is not null && _cloudConfigured;
        Timezones = new();
        ShowNotificationSettings = notificationPrefs is not null && _cloudConfigured;

        // Privacy
        ShowAnalyticsSettings = analyticsConsent is not null && _cloudConfigured;
        ShowAiConsentSettings = aiConsent is not null && _cloudConfigured;
        AiConsentWhoHeader = "Who receives what when AI features are on:";
        // One line per AI recipient: its name, its country in brackets, then what it receives.
        AiRecipientLines = AiDisclosure.Recipients.Select(r => $"{r.Name} ({r.Country}): {r.Receives}").ToList();
        AiConsentAssurance = "Nothing is sent to them while AI features are off.";
        showMarketingSettings = marketingConsent is not null && _cloudConfigured;

        // Security
        ShowBiometricToggle = appLock?.IsBiometricAvailable == true;
        ShowBiometricsOnlyToggle = appLock?.IsBiometricsOnlyAvailable == true;
        // Called without being awaited, so the constructor can return before the app lock state is
        // ready.
        InitAppLockAsync();

        // Deleted books: the archive is the library manager's.
        ShowDeletedBooksSection = books is not null && IsFamilyManager;
        DeletedBooks = new();
    }

    /// <summary>Fills every section from its service; the page calls it on arrival.</summary>
    public async Task LoadAsync()
    {
        // Loaders run one after another, and each catches its own service failures, so a failing
        // section doesn't stop the later ones. On a repeat call the family, linked sign-ins and
        // deleted books are fetched again, while reminders, notifications, worksheet, privacy and
        // voices skip once they have loaded.
        await RefreshPremiumStatusAsync();
        await LoadFamilyAsync();
        await LoadRemindersAsync();
        await LoadNotifPrefsAsync();
        await LoadWorksheetAsync();
        await LoadPrivacyAsync();
        await LoadLinkedIdentitiesAsync();
        await LoadDeletedBooksAsync();
        await LoadVoicesAsync();
    }

    /// <summary>Reads the licence again and sets the tier it grants; <see cref="IsPremium"/> follows the tier.</summary>
    public async Task RefreshPremiumStatusAsync()
    {
        // Without a licence service the current tier stays as it is, and only the texts below are
        // recomputed.
        if (_license is not null)
        {
            try
            {
                var licence = await _license.GetAsync();
                // SetTier runs before the texts are built, so IsPremium, which follows the tier,
                // already reflects the licence just read.
                _tierService.SetTier(licence.GrantedTier);
                // For example, a valid licence with an end date reads "Plan: <tier>, until" plus
                // the local short date; without ValidUntil the ", until" part is left out.
                LicensedPlanText = licence.IsValid
                    ? $"Plan: {licence.Tier}{(licence.ValidUntil is { } until ? $", until {until.LocalDateTime:d}" : "")}"
                    : "No active plan.";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reading the licence failed");
                // On failure the tier keeps its previous value, and the lines after the catch
                // still run on it.
                LicensedPlanText = "Couldn't check your plan.";
            }
        }
        TierDescription = IsPremium ? $"{_tierService.CurrentTier} tier" : "Free tier";
        ShowManageSubscription = IsPremium;
        // Raised explicitly so bindings read IsPremium again after the tier change.
        OnPropertyChanged(nameof(IsPremium));
    }

    private async Task LoadFamilyAsync()
    {
        // Without auth, nothing family-related loads, and the lists and summary keep their
        // constructor values.
        if (_authService is null) return;
        try
        {
            var familyId = await _authService.GetFamilyIdAsync();
            IsFamilyMember = familyId is not null;
            ShowFamilySetupHint = familyId is null;
            if (familyId is { } id && _familyUsers is not null)
            {
                // Members with a RemovedAt value are dropped before anything is counted, so the
                // summary and both lists cover current members only. The current user counts in
                // the total but is left out of FellowMembers.
                var members = (await _familyUsers.GetByFamilyIdAsync(id, CancellationToken.None)).Where(u => u.RemovedAt is null).ToList();
                FellowMembers.Clear();
                foreach (var m in members.Where(m => m.Id != _authService.CurrentUserId))
                    FellowMembers.Add($"{m.DisplayName ?? m.Username} ({m.Role})");
                OnPropertyChanged(nameof(HasFellowMembers));
                // With three current members this reads "3 people in your family."; a count of 1
                // means the user alone.
                FamilyMembershipSummary = members.Count == 1 ? "You are the only member of your family." : $"{members.Count} people in your family.";
                ProfileReaders.Clear();
                // Only Member-role users become profile readers, and the first is preselected;
                // with none, SelectedProfileReader becomes null.
                foreach (var r in members.Where(m => m.Role == UserRole.Member))
                    ProfileReaders.Add(new ReaderOption { UserId = r.Id, Name = r.DisplayName ?? r.Username });
                SelectedProfileReader = ProfileReaders.FirstOrDefault();
            }
            // Pending invites load even when the user already has a family or no user repository
            // is available.
            if (_invites is not null)
            {
                IncomingInvites.Clear();
                foreach (var invite in await _invites.GetPendingForMeAsync())
                    IncomingInvites.Add(invite);
                OnPropertyChanged(nameof(HasIncomingInvites));
                IncomingInviteMessage = IncomingInvites.Count > 0 ? "You have been invited to join a family:" : string.Empty;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the family failed");
            FamilyMembershipSummary = "Couldn't load your family.";
        }
    }

    private async Task LoadRemindersAsync()
    {
        // Skips when the section is hidden or has already loaded, so a repeat LoadAsync doesn't
        // fetch it again.
        if (!ShowReminderSettings || _remindersLoaded) return;
        try
        {
            // The first instance to reach here starts the shared catalog load; later ones reuse
            // the finished task.
            var zones = await TimezoneCatalogTask.Value;
            var settings = await _reminders!.GetAsync(refresh: true);
            // Marks the assignments below as coming from the load rather than the user; finally
            // clears the flag even if a step throws.
            _suppressReminderWrite = true;
            Timezones.Clear();
            foreach (var z in zones)
                Timezones.Add(new TimezoneOption(TimeZoneInfo.TryConvertWindowsIdToIanaId(z.ZoneId, out var iana) ? iana : z.ZoneId, z.Label, z.Offset));
            RemindersEnabled = settings.RemindersEnabled;
            StreakNudgesEnabled = settings.StreakNudgesEnabled;
            // The stored hour and minute make the time of day, e.g. 19 and 30 give 19:30:00.
            ReminderTime = new TimeSpan(settings.ReminderLocalHour, settings.ReminderLocalMinute, 0);
            // A stored timezone that matches no option leaves the selection null.
            SelectedTimezone = Timezones.FirstOrDefault(t => t.IanaId == settings.Timezone);
            // Set last, so a failure at any earlier step leaves the section unloaded and the next
            // LoadAsync tries again.
            _remindersLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading reminder settings failed");
            ReminderMessage = "Couldn't load the reminder settings.";
        }
        finally
        {
            _suppressReminderWrite = false;
        }
    }

    private async Task LoadNotifPrefsAsync()
    {
        if (!ShowNotificationSettings || _notifPrefsLoaded) return;
        try
        {
            // A category is shown as on when it isn't in the muted set, so an empty set turns
            // every toggle on.
            var muted = await _notificationPrefs!.GetMutedAsync();
            _suppressNotifPrefWrite = true;
            PushEnabled = !muted.Contains(PushCategory);
            NotifyActivity = !muted.Contains(ActivityCategory);
            NotifyComments = !muted.Contains(CommentsCategory);
            NotifyEditSuggestions = !muted.Contains(EditSuggestionsCategory);
            NotifyReminders = !muted.Contains(RemindersCategory);
            _notifPrefsLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading notification preferences failed");
            NotifPrefsMessage = "Couldn't load the notification settings.";
        }
        finally
        {
            _suppressNotifPrefWrite = false;
        }
    }

    private async Task LoadWorksheetAsync()
    {
        if (!ShowWorksheetSettings || _worksheetLoaded) return;
        try
        {
            var style = await _worksheetSettings!.GetHelpStyleAsync(refresh: true);
            _suppressWorksheetWrite = true;
            // A stored style with no matching option leaves the selection null.
            SelectedWorksheetHelpStyleOption = WorksheetHelpStyleOptions.FirstOrDefault(o => o.Style == style);
            _worksheetLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the worksheet help style failed");
            WorksheetHelpMessage = "Couldn't load the worksheet setting.";
        }
        finally
        {
            _suppressWorksheetWrite = false;
        }
    }

    private async Task LoadPrivacyAsync()
    {
        // Only true once all three consents have loaded; until then each part below is retried
        // whenever it hasn't loaded yet.
        if (_privacyLoaded) return;
        if (ShowAiConsentSettings && !_aiLoaded)
        {
            try
            {
                await _aiConsent!.RefreshAsync();
                // The toggle reflects whether transcription would proceed; any gate outcome other
                // than Proceed shows it as off.
                var outcome = await _aiConsent.ResolveOutcomeAsync(AiPurpose.Transcription);
                _suppressAiWrite = true;
                AiConsentEnabled = outcome == AiGateOutcome.Proceed;
                _aiLoaded = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Loading AI consent failed");
                AiConsentMessage = "Couldn't load the AI setting.";
            }
            finally { _suppressAiWrite = false; }
        }
        if (ShowAnalyticsSettings && !_analyticsLoaded)
        {
            try
            {
                await _analyticsConsent!.RefreshAsync();
                _suppressAnalyticsWrite = true;
                AnalyticsConsentEnabled = _analyticsConsent.IdentifiedAnalyticsAllowed;
                _analyticsLoaded = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Loading analytics consent failed");
                AnalyticsConsentMessage = "Couldn't load the analytics setting.";
            }
            finally { _suppressAnalyticsWrite = false; }
        }
        if (ShowMarketingSettings && !_marketingLoaded)
        {
            try
            {
                var state = await _marketingConsent!.GetAsync();
                _suppressMarketingWrite = true;
                // Only an explicit true turns the toggle on; any other value shows it off.
                MarketingConsentEnabled = state.Consent == true;
                _marketingLoaded = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Loading marketing consent failed");
                MarketingConsentMessage = "Couldn't load the email setting.";
            }
            finally { _suppressMarketingWrite = false; }
        }
        // A hidden consent section never sets its flag, so in that case this stays false and the
        // method runs its checks on every LoadAsync.
        _privacyLoaded = _aiLoaded && _analyticsLoaded && _marketingLoaded;
    }

    private async Task LoadLinkedIdentitiesAsync()
    {
        // Skips when there is no auth service or the user isn't signed in.
        if (_authService is not { IsAuthenticated: true }) return;
        try
        {
            var identities = await _authService.GetLinkedIdentitiesAsync();
            LinkedIdentities.Clear();
            foreach (var i in identities)
                LinkedIdentities.Add(new LinkedIdentityItem(i.IdentityId, string.IsNullOrEmpty(i.DisplayName) ? i.Provider : i.DisplayName,
                    i.Email ?? string.Empty, identities.Count > 1 && !i.IsEmail));
            OnPropertyChanged(nameof(HasLinkedIdentities));
            LinkedIdentityMessage = LinkedIdentities.Count == 0 ? "No sign-ins are linked to this account." : string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading linked sign-ins failed");
            LinkedIdentityMessage = "Couldn't load your sign-ins.";
        }
    }

    [RelayCommand]
    private async Task UnlinkIdentityAsync(LinkedIdentityItem item)
    {
        // Items the list marked as not unlinkable are refused, and so are all items when there is
        // no auth service.
        if (_authService is null || !item.CanUnlink) return;
        IsLinkingIdentity = true;
        try
        {
            await _authService.UnlinkIdentityAsync(item.IdentityId);
            // Reloads before setting the message, because the reload sets LinkedIdentityMessage
            // itself and would overwrite the confirmation.
            await LoadLinkedIdentitiesAsync();
            LinkedIdentityMessage = $"{item.DisplayName} is no longer linked.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unlinking a sign-in failed");
            LinkedIdentityMessage = "Couldn't unlink that sign-in. Try again.";
        }
        finally
        {
            // Cleared in finally so the busy state ends whether the unlink succeeded or not.
            IsLinkingIdentity = false;
        }
    }

    private async Task LoadDeletedBooksAsync()
    {
        // Shown only to family managers with a book repository, which is also why _books! below
        // can't be null.
        if (!ShowDeletedBooksSection) return;
        IsLoadingDeletedBooks = true;
        try
        {
            var archived = await _books!.GetArchivedForCurrentUserAsync();
            DeletedBooks.Clear();
            foreach (var b in archived)
                DeletedBooks.Add(new ArchivedBookItem(b.Id, b.Title, b.TitleTranslated));
            _deletedBooksLoaded = true;
            OnPropertyChanged(nameof(HasNoDeletedBooks));
            // The empty-state text only shows when the archive has no books; otherwise the message
            // line is cleared.
            DeletedBooksMessage = DeletedBooks.Count == 0 ? "No deleted books." : string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading deleted books failed");
            DeletedBooksMessage = "Couldn't load the deleted books.";
        }
        finally
        {
            IsLoadingDeletedBooks = false;
        }
    }

    [RelayCommand]
    private async Task RestoreBookAsync(ArchivedBookItem item)
    {
        if (_books is null) return;
        try
        {
            await _books.RestoreAsync(item.Id);
            // Removes the item from the local list instead of reloading the archive, then
            // refreshes the empty-state binding.
            DeletedBooks.Remove(item);
            OnPropertyChanged(nameof(HasNoDeletedBooks));
            DeletedBooksMessage = $"\"{item.Title}\" is back in the library.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Restoring book {BookId} failed", item.Id);
            DeletedBooksMessage = $"Couldn't restore \"{item.Title}\".";
        }
    }

    private async Task LoadVoicesAsync()
    {
        // A non-empty list means voices were loaded earlier, and ShowVoiceSection implies a TTS
        // service that reports support.
        if (!ShowVoiceSection || VoiceLanguages.Count > 0) return;
        try
        {
            var voices = await TtsVoicesCatalog.EnsureVoicesAsync(_tts!);
            // One row per known language that has at least one voice, matched case-insensitively
            // on the voice language's prefix, e.g. code "en" takes "en-US" and "en-GB" voices.
            foreach (var lang in AlmeBex.Core.Analytics.Languages.All)
            {
                var forLang = voices.Where(v => v.Language.StartsWith(lang.Code, StringComparison.OrdinalIgnoreCase)).ToList();
                if (forLang.Count == 0) continue;
                VoiceLanguages.Add(new VoiceLanguageRow(lang.Code, TtsVoiceFormatter.DisplayLanguageOrFallback(lang.Code), forLang, null,
                    OnVoiceRowChanged, PreviewVoiceAsync));
            }
            OnPropertyChanged(nameof(HasVoiceLanguages));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Listing voices failed");
        }
    }

    private Task PreviewVoiceAsync(VoiceLanguageRow row) =>
        row.SelectedVoice is { } voice ? _tts!.SpeakAsync(row.Label, voice.Id, 1.0) : Task.CompletedTask;

    /// <summary>
    /// Runs on each later change of SelectedLanguage, not on the constructor's backing-field
    /// assignment; a null value passes a null tag.
    /// </summary>
    partial void OnSelectedLanguageChanged(AppLanguage value) => _language.SetLanguage(value?.Tag);

    partial void OnSelectedReadingSchemeChanged(ReadingSchemeOption value) =>
        _readingAppearance?.SetScheme(value is null || value.Id == AutoSchemeId ? null! : value.Id);

    partial void OnCloudLongTakesEnabledChanged(bool value) => _transcription?.SetCloudLongTakes(value);

    partial void OnSingleInstanceEnabledChanged(bool value) => _instanceMode?.SetSingleInstance(value);

    /// <summary>
    /// The reminder loader also sets these four properties, while its suppress flag is set and
    /// before _remindersLoaded is true.
    /// </summary>
    partial void OnRemindersEnabledChanged(bool value) => SaveRemindersIfLoaded();

    partial void OnStreakNudgesEnabledChanged(bool value) => SaveRemindersIfLoaded();

    partial void OnReminderTimeChanged(TimeSpan? value) => SaveRemindersIfLoaded();

    partial void OnSelectedTimezoneChanged(TimezoneOption? value) => SaveRemindersIfLoaded();

    /// <summary>
    /// Each toggle writes its own category, named by the constants at the top of the class.
    /// </summary>
    partial void OnPushEnabledChanged(bool value) => SaveNotifPref(PushCategory, value);

    partial void OnNotifyActivityChanged(bool value) => SaveNotifPref(ActivityCategory, value);

    partial void OnNotifyCommentsChanged(bool value) => SaveNotifPref(CommentsCategory, value);

    partial void OnNotifyEditSuggestionsChanged(bool value) => SaveNotifPref(EditSuggestionsCategory, value);

    partial void OnNotifyRemindersChanged(bool value) => SaveNotifPref(RemindersCategory, value);

    partial void OnSelectedWorksheetHelpStyleOptionChanged(WorksheetHelpStyleOption? value)
    {
        // Changes made during a load, before a first successful load, or to a null selection are
        // not saved.
        if (_suppressWorksheetWrite || !_worksheetLoaded || value is null) return;
        // The task is discarded: the save runs in the background and reports through the message
        // line, and SaveConsentAsync catches its failures.
        _ = SaveConsentAsync(() => _worksheetSettings!.SaveHelpStyleAsync(value.Style), m => WorksheetHelpMessage = m, "worksheet help style");
    }

    partial void OnAiConsentEnabledChanged(bool value)
    {
        if (_suppressAiWrite || !_aiLoaded) return;
        // Only user changes after a successful load reach the service, since the loader sets the
        // toggle while _suppressAiWrite is true.
        _ = SaveConsentAsync(() => _aiConsent!.SaveAsync(value), m => AiConsentMessage = m, "AI consent");
    }

    partial void OnAnalyticsConsentEnabledChanged(bool value)
    {
        if (_suppressAnalyticsWrite || !_analyticsLoaded) return;
        _ = SaveConsentAsync(() => _analyticsConsent!.SaveConsentAsync(value), m => AnalyticsConsentMessage = m, "analytics consent");
    }

    partial void OnMarketingConsentEnabledChanged(bool value)
    {
        if (_suppressMarketingWrite || !_marketingLoaded) return;
        _ = SaveConsentAsync(() => _marketingConsent!.ChangeConsentAsync(value), m => MarketingConsentMessage = m, "marketing consent");
    }

    /// <summary>Runs one setting's save and reports the outcome on its message line.</summary>
    private async Task SaveConsentAsync(Func<Task> save, Action<string> report, string what)
    {
        // The save is invoked inside the try, so even a synchronous throw is caught and logged
        // under the label in what, and fire-and-forget callers never see an exception.
        try
        {
            await save();
            report("Saved.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving {Setting} failed", what);
            report("Couldn't save that setting. Try again.");
        }
    }
}
