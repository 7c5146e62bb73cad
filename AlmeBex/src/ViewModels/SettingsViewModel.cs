using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using Uno.Extensions.Navigation;
using Uno.Extensions.Equality;
using static AlmeBex.Core.Analytics.Languages;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Ai;
using AlmeBex.Core.CloudBackend.Analytics;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Marketing;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Privacy;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.CloudBackend.Worksheets;
using AlmeBex.Core.Appearance;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Security;
using AlmeBex.Core.Time;
using AlmeBex.Services;
using AlmeBex.Core.Tiering;
using Microsoft.ApplicationInsights;

namespace AlmeBex.ViewModels;

/// <summary>
/// Settings page view model.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    // The services the settings UI relies on, injected via DI.
    private readonly AlmeBex.Core.Tiering.ITierService _tierService;
    private readonly AlmeBex.Core.Localization.ILanguageService _language;
    private readonly AlmeBex.Core.CloudBackend.Auth.IAuthService? _authService;
    private readonly AlmeBex.Services.IOcrService? _ocrService;
    private readonly AlmeBex.Services.ITranscriptionSettings? _transcription;
    private readonly AlmeBex.Services.IAppUpdateService? _update;
    private readonly AlmeBex.Services.DiagnosticsSharing? _diagnostics;
    private readonly AlmeBex.Services.IAppSettingsLauncher? _appSettings;
    private readonly AlmeBex.Services.ITextToSpeechService? _tts;
    private readonly AlmeBex.Services.IReadAloudSpeaker? _speaker;
    private readonly AlmeBex.Core.CloudBackend.Assistant.ICloudTtsService? _cloudTts;
    private readonly AlmeBex.Services.IReadAloudSettings? _readAloud;
    private readonly AlmeBex.Core.Security.IAppLockService? _appLock;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly AlmeBex.Core.CloudBackend.Data.Repositories.IFamilyInviteRepository? _invites;
    private readonly AlmeBex.Core.CloudBackend.Data.Sync.ISyncEngine? _sync;
    private readonly AlmeBex.Core.CloudBackend.Privacy.IFamilyPrivacyService? _privacy;
    private readonly AlmeBex.Core.CloudBackend.Data.Repositories.IUserRepository? _familyUsers;
    private readonly AlmeBex.Core.CloudBackend.Data.Repositories.IBookRepository? _books;
    private readonly AlmeBex.Core.CloudBackend.Reminders.IReadingReminderService? _reminders;
    private readonly AlmeBex.Core.CloudBackend.Data.Repositories.INotificationPrefsRepository? _notificationPrefs;
    private readonly AlmeBex.Core.CloudBackend.Worksheets.IWorksheetSettingsService? _worksheetSettings;
    private readonly bool _readerProfilesAvailable;
    private readonly AlmeBex.Core.CloudBackend.Analytics.IAnalyticsConsentService? _analyticsConsent;
    private readonly AlmeBex.Core.CloudBackend.Ai.IAiConsentService? _aiConsent;
    private readonly AlmeBex.Core.CloudBackend.Marketing.IMarketingConsentService? _marketingConsent;
    /// <summary>
    /// True when the install has a configured cloud backend.
    /// </summary>
    private readonly bool _cloudConfigured;
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _ui;

    public IReadOnlyList<AppLanguage> Languages { get; }

    [ObservableProperty]
    private AppLanguage selectedLanguage;

    public IReadOnlyList<ReadingSchemeOption> ReadingSchemeOptions { get; }
    [ObservableProperty]
    private ReadingSchemeOption selectedReadingScheme;

    [ObservableProperty]
    private string tierDescription = string.Empty;

    [ObservableProperty]
    private bool showManageSubscription;

    public string ManageSubscriptionText { get; }

    [ObservableProperty]
    private bool showFamilySetupHint;

    // --- Family ---
    public ObservableCollection<string> FellowMembers { get; }
    /// <summary>
    /// This is computed from the current count on each read and has no backing field. A binding
    /// picks up a new value only when PropertyChanged is raised for this name.
    /// </summary>
    public bool HasFellowMembers => FellowMembers.Count > 0;

    public bool IsSignedIn { get; private set; }
    public string SignedInAs { get; private set; }

    /// <summary>True for family owners/admins.</summary>
    public bool IsFamilyManager { get; private set; }

    public bool IsAdmin { get; private set; }

    /// <summary>True on a paid tier; only then is there a subscription to manage.</summary>
    public bool IsPremium => _tierService?.CurrentTier is { } tier && tier != Tier.Free;

    public bool CanManageFamily { get; private set; }

    [ObservableProperty]
    private bool isFamilyMember;
    [ObservableProperty]
    private bool hideOtherParentNames;

    private bool _suppressParentNamePrivacyWrite;

    [ObservableProperty]
    private string licensedPlanText;

    [ObservableProperty]
    private string familyMembershipSummary;

    // --- OCR ---
    [ObservableProperty]
    private string ocrStatus = string.Empty;

    [ObservableProperty]
    private bool isInstallingOcrPack;

    /// <summary>
    /// These Show flags have no setter, so they are fixed once the view model is built and bindings
    /// never see them change.
    /// </summary>
    public bool ShowOcrControls { get; }

    public bool ShowSpeechControls { get; }

    public bool ShowInstanceControls { get; }

    public bool ShowVoiceControls { get; }

    // --- Voice picker ---

    public string AddVoicesLabel { get; }

    public ObservableCollection<VoiceLanguageRow> VoiceLanguages { get; }

    public bool ShowVoiceSection { get; }

    public bool HasVoiceLanguages => this.VoiceLanguages.Count > 0;

    private void OnVoiceRowChanged(VoiceLanguageRow row) => _readAloud?.SetVoice(row.Code, row.SelectedVoice?.Id);

    // --- Software update ---

    public bool ShowUpdateControls { get; }

    public bool ShowShareDiagnostics { get; }

    // --- On-device OCR pack — XAML visibility (two mutually exclusive) ---
    public bool IsOcrInstalled { get; }

    public bool IsOcrNotInstalled { get; }

    public bool CanTryInstallOcr { get; }

    public string AppVersion { get; }

    public string BuildDate { get; }

    [ObservableProperty]
    private bool isLoadingDeletedBooks;

    /// <summary>
    /// This separates "not fetched yet" from "fetched and empty". HasNoDeletedBooks stays false
    /// until this is set, so the empty-state text is not shown while the fetch is still running.
    /// </summary>
    private bool _deletedBooksLoaded;

    [ObservableProperty]
    private string deletedBooksMessage = string.Empty;

    [ObservableProperty]
    private bool cloudLongTakesEnabled;

    private readonly AlmeBex.Services.IInstanceModeSettings? _instanceMode;

    [ObservableProperty]
    private bool singleInstanceEnabled;

    [ObservableProperty]
    private string signOutMessage = string.Empty;

    /// <summary>
    /// The attribute raises PropertyChanged for IsNotDeletingAccount as well, because that property
    /// is computed from this one and has no notification of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotDeletingAccount))]
    private bool isDeletingAccount;

    [ObservableProperty]
    private string deleteAccountMessage = string.Empty;

    public bool IsNotDeletingAccount => !IsDeletingAccount;

    /// <summary>Stable id for the "Automatic" pseudo-entry in <see cref="ReadingSchemeOptions"/>.</summary>
    private const string AutoSchemeId = "auto";

    private readonly AlmeBex.Services.IReadingAppearanceSettings? _readingAppearance;

    private bool _privacyLoaded;

    [ObservableProperty]
    private string familyRenameMessage = string.Empty;

    // --- Engagement reminders ---

    [ObservableProperty]
    private TimeSpan? reminderTime;

    [ObservableProperty]
    private bool remindersEnabled;

    [ObservableProperty]
    private bool streakNudgesEnabled;

    [ObservableProperty]
    private string reminderMessage = string.Empty;

    public bool ShowReminderSettings { get; }

    // --- Timezone ---

    [ObservableProperty]
    private TimezoneOption? selectedTimezone;

    public ObservableCollection<SettingsViewModel.TimezoneOption> Timezones { get; }

   /// <summary>
    /// True while the reminder toggle state is being restored from the
    /// server's saved reminder settings. Guards the per-change writes
    /// so the initial load doesn't write the settings back.
    /// </summary>
    private bool _suppressReminderWrite;

    // Set once the reminder settings have been restored on this install.
    private bool _remindersLoaded;

    [ObservableProperty]
    private bool pushEnabled;

    [ObservableProperty]
    private bool notifyActivity;

    [ObservableProperty]
    private bool notifyComments;

    [ObservableProperty]
    private bool notifyEditSuggestions;

    [ObservableProperty]
    private bool notifyReminders;

    [ObservableProperty]
    private string notifPrefsMessage = string.Empty;

    public bool ShowNotificationSettings { get; }

    /// <summary>
    /// True while toggle states are being restored from the server's
    /// notification_prefs row — guards the change-handler writes the same
    /// way _suppressReminderWrite does for the Engagement reminders.
    /// </summary>
    private bool _suppressNotifPrefWrite;

    // Per-install load gate (see _remindersLoaded).
    private bool _notifPrefsLoaded;

    // --- Worksheet help ---

    public bool ShowWorksheetSettings { get; }

    public System.Collections.ObjectModel.ObservableCollection<WorksheetHelpStyleOption> WorksheetHelpStyleOptions { get; }

    [ObservableProperty]
    private WorksheetHelpStyleOption? selectedWorksheetHelpStyleOption;

    [ObservableProperty]
    private string worksheetHelpMessage = string.Empty;

    /// <summary>True while the style is being restored from the server — guards the change write.</summary>
    private bool _suppressWorksheetWrite;

    // Per-install load gate — see _notifPrefsLoaded.
    private bool _worksheetLoaded;

    // --- Reader profile ---

    public bool ShowReaderProfileSection { get; }
    public bool IsReaderRole { get; }
    public bool ShowReaderPicker { get; }

    public System.Collections.ObjectModel.ObservableCollection<SettingsViewModel.ReaderOption> ProfileReaders { get; }

    [ObservableProperty]
    private SettingsViewModel.ReaderOption? selectedProfileReader;

    public bool CanOpenReaderProfile { get; }

    private bool _profileReadersLoaded;
    // Per-install load gate.
    private bool _analyticsLoaded;

    [ObservableProperty]
    private bool analyticsConsentEnabled;

    [ObservableProperty]
    private string analyticsConsentMessage = string.Empty;

    private bool _suppressAnalyticsWrite;

    // --- App-usage tracking consent ---
    public bool ShowAnalyticsSettings { get; }

    // --- AI consent ---
    [ObservableProperty]
    private bool aiConsentEnabled;

    [ObservableProperty]
    private string aiConsentMessage = string.Empty;

    private bool _suppressAiWrite;
    private bool _aiLoaded;

    public bool ShowAiConsentSettings { get; }

    public string AiConsentWhoHeader { get; }

    public IReadOnlyList<string> AiRecipientLines { get; }

    /// <summary>Short provider-assurance footnote under the recipient list.</summary>
    public string AiConsentAssurance { get; }

    // --- Marketing consent ---
    [ObservableProperty]
    private bool showMarketingSettings;

    [ObservableProperty]
    private bool marketingConsentEnabled;

    [ObservableProperty]
    private string marketingConsentMessage = string.Empty;

    private bool _suppressMarketingWrite;
    private bool _marketingLoaded;

    /// <summary>
    /// This is shared by every instance of this view model. The first read of Value starts the
    /// catalog load, and later instances reuse that same task, including one that has already
    /// completed or faulted.
    /// </summary>
    private static readonly Lazy<Task<IReadOnlyList<TimezoneChoice>>> TimezoneCatalogTask;

    private void SaveRemindersIfLoaded()
    {
        // Both conditions must hold before writing. While toggles are being restored, the change
        // handlers would otherwise echo the server's values back. Before the first restore, the
        // fields hold defaults that would overwrite the saved settings. The save is
        // fire-and-forget, so callers do not wait for it and any exception stays in the discarded
        // task.
        if (_suppressReminderWrite || !_remindersLoaded) return;
        _ = SaveRemindersAsync();
    }

    /// <summary>Writes one per-category push pref if the UI state is loaded and not suppressed — the Notifications analog of <see cref="SaveRemindersIfLoaded"/>.</summary>
    private void SaveNotifPref(string category, bool receive)
    {
        // This applies the same two gates as the reminder save, but per category. Each toggle
        // writes only its own category, and a restore writes nothing.
        if (_suppressNotifPrefWrite || !_notifPrefsLoaded) return;
        _ = SaveNotifPrefAsync(category, receive);
    }

    /// <summary>Stores the reminder switches, time and timezone.</summary>
    private async Task SaveRemindersAsync()
    {
        if (_reminders is null) return;
        try
        {
            var time = ReminderTime ?? new TimeSpan(20, 30, 0);
            await _reminders.SaveAsync(new AlmeBex.Core.CloudBackend.Reminders.ReadingReminderSettings(
                RemindersEnabled, time.Hours, time.Minutes, StreakNudgesEnabled,
                SelectedTimezone?.IanaId ?? TimeZoneInfo.Local.Id));
            ReminderMessage = "Saved.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving reminder settings failed");
            ReminderMessage = "Couldn't save the reminder settings. Try again.";
        }
    }

    /// <summary>Stores one push category: a category the user does not want to receive is muted.</summary>
    private async Task SaveNotifPrefAsync(string category, bool receive)
    {
        if (_notificationPrefs is null) return;
        try
        {
            await _notificationPrefs.SetMutedAsync(category, !receive);
            NotifPrefsMessage = "Saved.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving notification preference {Category} failed", category);
            NotifPrefsMessage = "Couldn't save that notification setting. Try again.";
        }
    }

    /// <summary>
    /// Both lock flags are always written together, with AppLockNotConfigured as the negation,
    /// which gives XAML one flag per state.
    /// </summary>
    public bool AppLockConfigured { get; private set; }

    public bool AppLockNotConfigured { get; private set; }

    public bool ShowBiometricToggle { get; }

    public bool ShowBiometricsOnlyToggle { get; }

    /// <summary>
    /// Reads the app-lock state once at init and wires the changed event.
    /// </summary>
    private async void InitAppLockAsync()
    {
        // Without an app-lock service, both lock flags keep their default false and no handler is
        // wired. The method is async void, so callers cannot await the probes.
        if (_appLock is null) return;

        try
        {
            AppLockConfigured = await _appLock.AreEnabledAsync();
            AppLockNotConfigured = !AppLockConfigured;
            // The three probes run one after another. If any of them throws, the catch resets all
            // four flags, even a lock state already read as enabled.
            BiometricAvailable = await _appLock.CanUseBiometricsAsync();
            BiometricsOnlyAvailable = await _appLock.IsBiometricsOnlyAvailableAsync();
        }
        catch (Exception ex)
        {
            // Treat the app as "not configured" when the lock-state probe
            // fails, so the user is never trapped behind a lock gate.
            _logger.LogWarning(ex, "AppLockState query failed at ctor — defaulting to NotConfigured.");
            AppLockConfigured = false;
            AppLockNotConfigured = true;
            BiometricAvailable = false;
            BiometricsOnlyAvailable = false;
        }

        // The handler is subscribed after the probes, on the failure path as well, so later enable
        // or disable transitions still update the flags even when the initial read failed.
        _appLock.StateChanged += OnAppLockChanged;
    }

    /// <summary>
    /// StateChanged handler: flips the two visibility flags and
    /// re-evaluates every lock command's CanExecute() so the XAML
    /// buttons show the correct enabled state after any enable /
    /// disable transition.
    /// </summary>
    private void OnAppLockChanged()
    {
        // This reads the service's synchronous properties rather than probing again.
        // BiometricAvailable keeps the value read at init; only BiometricsOnlyAvailable is
        // refreshed here.
        AppLockConfigured = _appLock!.AreEnabled;
        AppLockNotConfigured = !AppLockConfigured;
        OnPropertyChanged(nameof(AppLockConfigured));
        OnPropertyChanged(nameof(AppLockNotConfigured));
        BiometricsOnlyAvailable = _appLock.IsBiometricsOnlyAvailable;

        StartSetPinCommand.NotifyCanExecuteChanged();
        CancelSetPinCommand.NotifyCanExecuteChanged();
        SavePinCommand.NotifyCanExecuteChanged();
        DisableLockCommand.NotifyCanExecuteChanged();
        StartSetPasswordCommand.NotifyCanExecuteChanged();
        CancelSetPasswordCommand.NotifyCanExecuteChanged();
        SavePasswordCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void StartSetPin()
    {
        NewPin = ConfirmPin = AppLockMessage = string.Empty;
        IsSettingPin = true;
    }

    [RelayCommand]
    private void CancelSetPin()
    {
        NewPin = ConfirmPin = string.Empty;
        IsSettingPin = false;
    }

    /// <summary>The PIN must be at least 4 digits and typed the same twice.</summary>
    [RelayCommand]
    private void SavePin()
    {
        if (_appLock is null) return;
        if (NewPin.Length < 4 || !NewPin.All(char.IsDigit))
        {
            AppLockMessage = "The PIN must be at least 4 digits.";
            return;
        }
        if (NewPin != ConfirmPin)
        {
            AppLockMessage = "The PINs don't match.";
            return;
        }
        _appLock.CommitPinAndEnable(NewPin, BiometricAvailable);
        NewPin = ConfirmPin = string.Empty;
        IsSettingPin = false;
        AppLockMessage = "App lock is on.";
    }

    [RelayCommand]
    private void DisableLock()
    {
        _appLock?.Disable();
        AppLockMessage = "App lock is off.";
    }

    [RelayCommand]
    private void StartSetPassword()
    {
        NewPassword = ConfirmPassword = PasswordMessage = string.Empty;
        IsSettingPassword = true;
    }

    [RelayCommand]
    private void CancelSetPassword()
    {
        NewPassword = ConfirmPassword = string.Empty;
        IsSettingPassword = false;
    }

    /// <summary>Sets the account password: at least <see cref="MinPasswordLength"/> characters, typed the same twice.</summary>
    [RelayCommand]
    private async Task SavePasswordAsync()
    {
        if (_authService is null) return;
        if (NewPassword.Length < MinPasswordLength)
        {
            PasswordMessage = $"The password must be at least {MinPasswordLength} characters.";
            return;
        }
        if (NewPassword != ConfirmPassword)
        {
            PasswordMessage = "The passwords don't match.";
            return;
        }
        try
        {
            await _authService.SetPasswordAsync(NewPassword);
            NewPassword = ConfirmPassword = string.Empty;
            IsSettingPassword = false;
            PasswordMessage = "Saved.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Setting the password failed");
            PasswordMessage = "Couldn't set the password. Try again.";
        }
    }

    /// <summary>
    /// True while the VM is on the inline PIN-entry view.
    /// </summary>
    [ObservableProperty]
    private bool isSettingPin;

    /// <summary>
    /// Plaintext PIN input — bound to a PasswordBox in the
    /// Settings page only for the setup flow.
    /// </summary>
    [ObservableProperty]
    private string newPin = string.Empty;

    /// <summary>
    /// Confirmation re-entry — bound to the second PasswordBox.
    /// </summary>
    [ObservableProperty]
    private string confirmPin = string.Empty;

    [ObservableProperty]
    private string appLockMessage = string.Empty;

    [ObservableProperty]
    private bool biometricAvailable;

    [ObservableProperty]
    private bool biometricsOnlyAvailable;

    // --- Password lock (Settings-managed) ---

    /// <summary>
    /// Minimum characters for a typed lock password (SavePassword validation).
    /// </summary>
    public const int MinPasswordLength = 6;

    /// <summary>
    /// True while the inline new-password form is shown (Set password active).
    /// Drives whether the form or the empty toggle-only view renders. Mirrors
    /// IsSettingPin.
    /// </summary>
    [ObservableProperty]
    private bool isSettingPassword;

    /// <summary>
    /// Plaintext new-password input — bound to a PasswordBox on the inline
    /// form only. Mirrors NewPin.
    /// </summary>
    [ObservableProperty]
    private string newPassword = string.Empty;

    /// <summary>
    /// Confirmation re-entry — bound to the second PasswordBox.
    /// </summary>
    [ObservableProperty]
    private string confirmPassword = string.Empty;

    /// <summary>
    /// Post-save / error / "Saved." advisory line shown beneath the password
    /// row. Empty until the first action.
    /// </summary>
    [ObservableProperty]
    private string passwordMessage = string.Empty;

    // --- Family invites ---

    [ObservableProperty]
    private string incomingInviteMessage = string.Empty;

    /// <summary>
    /// Social providers linked to this account.
    /// </summary>
    public ObservableCollection<LinkedIdentityItem> LinkedIdentities { get; }

    public ObservableCollection<LinkableProviderItem> LinkableProviders { get; }

    public bool HasLinkedIdentities => LinkedIdentities.Count > 0;

    public bool HasLinkableProviders => LinkableProviders.Count > 0;

    [ObservableProperty]
    private string linkedIdentityMessage = string.Empty;

    [ObservableProperty]
    private bool isLinkingIdentity;

    public ObservableCollection<FamilyInvite> IncomingInvites { get; }

    /// <summary>
    /// True iff at least one invite has landed but has not yet been
    /// accepted or declined.
    /// </summary>
    public bool HasIncomingInvites => IncomingInvites.Count > 0;

    // --- Deleted library ---

    public bool ShowDeletedBooksSection { get; }

    public ObservableCollection<ArchivedBookItem> DeletedBooks { get; }

    /// <summary>True when the fetch completed and found no archived rows.</summary>
    public bool HasNoDeletedBooks => _deletedBooksLoaded && DeletedBooks.Count == 0;

    private void OnIncomingInvitesChanged() { }

    public sealed partial record ReadingSchemeOption(string Id, string Name);

    /// <summary>
    /// This is a class, not a record, so two instances with the same UserId are different objects
    /// under equality.
    /// </summary>
    public sealed class ReaderOption
    {
        public Guid UserId { get; init; }
        public string Name { get; init; }
    }

    /// <summary>
    /// Record equality compares IanaId, Label and Offset, so a SelectedTimezone matches an entry in
    /// Timezones only when all three agree.
    /// </summary>
    public sealed record TimezoneOption(string IanaId, string Label, TimeSpan Offset);

    public sealed record LinkedIdentityItem(string IdentityId, string DisplayName, string Email, bool CanUnlink)
    {
        /// <summary>
        /// A null Email and an empty one both count as having no email.
        /// </summary>
        public bool HasEmail => !string.IsNullOrEmpty(Email);
    }

    public sealed record LinkableProviderItem(OAuthProvider Provider, string DisplayName);

    public sealed partial record ArchivedBookItem(Guid Id, string Title, string TitleTranslated)
    {
        /// <summary>
        /// A null TitleTranslated and an empty one both count as having no translated title.
        /// </summary>
        public bool HasTitleTranslated => !string.IsNullOrEmpty(TitleTranslated);
    }
}
