using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend.Analytics;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Legal;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.Tiering;
using AlmeBex.Licensing.Contracts.Countries;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Create-a-family onboarding card, shown when the signed-in account has no
/// family yet. Pick a display name + country, give consent, and create the
/// family.
/// </summary>
public partial class CreateFamilyViewModel : ObservableObject
{
    /// <summary>
    /// Also appears in both variants of CreateButtonText, so changing it changes the button label
    /// with or without a signed-in name.
    /// </summary>
    private const int NewFamilySeats = 6;

    /// <summary>
    /// SignedInAs reads this through ?., so a null service leaves the signed-in prefix off rather
    /// than throwing.
    /// </summary>
    private readonly IAuthService _auth;
    private readonly ITierService _tier;
    private readonly IExampleLibrarySeeder _seeder;
    private readonly IConsentAcceptanceService _consent;
    private readonly IAnalyticsConsentService _analytics;
    private readonly ILogger<CreateFamilyViewModel> _logger;
    private readonly LocalOnboardingStore _onboarding;
    private readonly FirstRunFastPathTracker _firstRun;
    private readonly IReadingReminderService _reminders;
    private readonly IAppVersionProvider _version;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string familyName;

    /// <summary>What the signed-in account is to the family's readers; an adult reader also picks a starting level.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReadingLevel))]
    private string selectedRole = nameof(UserRole.Parent);

    [ObservableProperty]
    private string selectedReadingLevel;

    [ObservableProperty]
    private bool shareProgress = true;

    [ObservableProperty]
    private bool weeklyReminders;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string displayName;

    /// <summary>
    /// ReferralDetailVisibility depends on this index, so its change is re-raised alongside.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReferralDetailVisibility))]
    private int referralSourceIndex;

    [ObservableProperty]
    private string referralSourceDetail;

    /// <summary>
    /// CountryHintVisibility and CanCreate both derive from SelectedCountryCode, which derives from
    /// this index, so both are re-raised when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountryHintVisibility))]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private int countryIndex;

    [ObservableProperty]
    private bool marketingConsent;

    [ObservableProperty]
    private bool analyticsConsent;

    /// <summary>
    /// Both the consent hint and CanCreate read this flag, so both are re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GuardianConsentHintVisibility))]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool guardianConsent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage;

    private bool _registered;
    private readonly ObservableCollection<string> _referralSourceOptions;
    private readonly ObservableCollection<string> _countryOptions;
    private readonly DuplicateAccountWarning _duplicate;

    public bool IsNotBusy => !IsBusy;

    public IReadOnlyList<string> Roles { get; } = [nameof(UserRole.Parent), nameof(UserRole.Teacher), nameof(UserRole.Adult)];

    /// <summary>The school levels, by their notation.</summary>
    public IReadOnlyList<string> ReadingLevels { get; } = SchoolLevels.All.Select(l => l.Notation).ToList();

    public Visibility ShowReadingLevel =>
        SelectedRole == nameof(UserRole.Adult) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both the placeholder and "Prefer not to say" give a null country code, so either keeps this
    /// false. With 10 curated countries, index 0 and index 11 give null and indices 1 to 10 give a
    /// code.
    /// </summary>
    public bool CanCreate =>
        GuardianConsent
        && !string.IsNullOrWhiteSpace(FamilyName)
        && !string.IsNullOrWhiteSpace(DisplayName)
        && !string.IsNullOrWhiteSpace(SelectedCountryCode);

    /// <summary>
    /// The hint stays visible until guardian consent is ticked, in step with CanCreate.
    /// </summary>
    public Visibility GuardianConsentHintVisibility =>
        GuardianConsent ? Visibility.Collapsed : Visibility.Visible;

    // The country hint is the greyed placeholder; it hides once a real
    // country is chosen.
    public Visibility CountryHintVisibility =>
        string.IsNullOrWhiteSpace(SelectedCountryCode)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public event EventHandler SessionExpired;

    /// <summary>
    /// Raised when the signed-in account is already registered as a family.
    /// </summary>
    public event EventHandler AlreadyRegistered;

    /// <summary>
    /// Referral-source picker contents.
    /// </summary>
    public ObservableCollection<string> ReferralSourceOptions =>
        _referralSourceOptions;

    public int ReferralDetailMaxLength => 280;

    /// <summary>
    /// Country picker contents. Index 0 is the placeholder; the final row is
    /// "Prefer not to say"; the rows between are the curated countries.
    /// </summary>
    public ObservableCollection<string> CountryOptions =>
        _countryOptions;

    /// <summary>
    /// <see langword="null"/> while the placeholder (index 0) or the
    /// "Prefer not to say" row (last index) is selected; otherwise the code
    /// of the selected curated country.
    /// </summary>
    private string SelectedCountryCode =>
        CountryIndex <= 0 || CountryIndex > CuratedCountryCatalog.Countries.Count
            ? null
            : CuratedCountryCatalog.Countries[CountryIndex - 1].LanguageTag;

    /// <summary>
    /// Code of the selected referral source.
    /// </summary>
    private string SelectedReferralCode =>
        ReferralSourceIndex >= 0 && ReferralSourceIndex < ReferralSources.All.Count
            ? ReferralSources.All[ReferralSourceIndex].Code
            : null;

    /// <summary>
    /// Visible only while the detail valve is selected.
    /// </summary>
    public Visibility ReferralDetailVisibility =>
        ReferralSourceIndex > 0 && SelectedReferralCode == ReferralSources.OtherCode
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// "Create family — 6 seats", prefixed with the signed-in account when
    /// one is known.
    /// </summary>
    public string CreateButtonText =>
        SignedInAs is { Length: > 0 } who
            ? $"You're signed in as {who} — Create family — {NewFamilySeats} seats"
            : $"Create family — {NewFamilySeats} seats";

    /// <summary>
    /// The persisted sign-in identity, read from
    /// <see cref="IAuthService.CurrentEmail"/>. Null when no username is
    /// known, in which case the line is omitted.
    /// </summary>
    public string SignedInAs =>
        _auth?.CurrentEmail is { Length: > 0 } who ? who : null;

    /// <summary>
    /// Duplicate-account warning panel: visible only when
    /// <see cref="DuplicateWarning"/> is populated.
    /// </summary>
    public Visibility DuplicateAccountVisibility =>
        DuplicateWarning is { Exists: true }
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string DuplicateAccountTitle =>
        "You already started on this device.";

    public string DuplicateAccountMessage =>
        "You can set up another family, but if you continue you will have two local sets of families on this laptop.";

    /// <summary>
    /// The stored duplicate warning, or <see langword="null"/> when none.
    /// </summary>
    public DuplicateAccountWarning DuplicateWarning =>
        _duplicate is { Exists: true }
            ? _duplicate
            : null;

    private string DuplicateAccountBody =>
        $"{_duplicate.FirstName} | {_duplicate.MaskedEmail}";

    // ---------- wiring ----------

    public CreateFamilyViewModel(
        IAuthService auth,
        ITierService tier,
        IExampleLibrarySeeder seeder,
        IConsentAcceptanceService consent,
        IAnalyticsConsentService analytics,
        ILogger<CreateFamilyViewModel> logger,
        IReadingReminderService reminders,
        IAppVersionProvider version,
        LocalOnboardingStore onboarding = null,
        FirstRunFastPathTracker firstRun = null)
    {
        _auth = auth;
        _tier = tier;
        _seeder = seeder;
        _consent = consent;
        _analytics = analytics;
        _logger = logger;
        // Both of these parameters default to null, so this field and _firstRun may be null
        // whenever the caller omits them.
        _onboarding = onboarding;
        _firstRun = firstRun;
        _reminders = reminders;
        _version = version;
        _countryOptions = new(["Choose your country", .. CuratedCountryCatalog.Countries.Select(c => c.Name), "Prefer not to say"]);
        _referralSourceOptions = new(ReferralSources.All.Select(r => AlmeBex.Strings.L(r.LabelKey, r.Code.Replace('_', ' '))));
    }

    /// <summary>
    /// Creates the family with the signed-in account as its first admin seat, stores the
    /// analytics answer and seeds the example books. A failure while the account already has a
    /// family raises AlreadyRegistered; one after the session ended raises SessionExpired.
    /// </summary>
    [RelayCommand]
    private async Task CreateFamilyAsync()
    {
        if (!CanCreate || IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var name = DisplayName.Trim();
            // The first-run page opens once the family exists.
            _firstRun?.MarkDue();
            var answers = new Dictionary<string, object> { ["role"] = SelectedRole, ["share_progress"] = ShareProgress };
            if (ShowReadingLevel == Visibility.Visible && SelectedReadingLevel is not null)
                answers["starting_reading_level"] = SchoolLevels.All.First(l => l.Notation == SelectedReadingLevel).Code;
            await _auth.CreateFamilyAsync(FamilyName.Trim(), name, NewFamilySeats, SelectedReferralCode,
                string.IsNullOrWhiteSpace(ReferralSourceDetail) ? null : ReferralSourceDetail.Trim(),
                MarketingConsent, SelectedCountryCode, answers);
            // The box ticked is the acceptance of the documents it names.
            await _consent.AcceptBatchAsync(await _consent.GetMyPendingAsync(),
                _version.InformationalVersion, "desktop");
            await _analytics.SaveConsentAsync(AnalyticsConsent);
            if (WeeklyReminders)
                await _reminders.SaveAsync(await _reminders.GetAsync(refresh: true) with { RemindersEnabled = true });
            _ = _seeder.EnsureSeededAsync(CancellationToken.None);
        }
        catch (Exception ex) when (_auth.HasAppUser)
        {
            OnAlreadyRegistered(ex);
        }
        catch (Exception ex) when (!_auth.IsAuthenticated)
        {
            _logger.LogWarning(ex, "CreateFamily: the session ended");
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CreateFamily failed");
            ErrorMessage = "Couldn't create the family. Check your connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The exception is logged at Information level and is not rethrown. Raising the event with ?.
    /// means nothing happens when no host is subscribed.
    /// </summary>
    private void OnAlreadyRegistered(Exception ex)
    {
        _logger.LogInformation(ex, "CreateFamily: account already registered as a family; offering Add subset users");
        // The host switches to its own already-registered empty-state.
        AlreadyRegistered?.Invoke(this, EventArgs.Empty);
    }
}
