/*
 * A form view model collects a reader's survey answers, birth date, school level, assessment marks
 * and weekly tuition hours, and writes them through the injected repositories. SaveCommand is
 * enabled only when no save is running and either the form is marks-only or consent is ticked.
 * SaveAsync writes the survey profile first, unless the form is marks-only, and then the birth
 * date and school level. It then calls SaveMarksAndTuitionAsync and raises CloseRequested only
 * when every filled-in row was complete. The cached profiles in _existing and
 * _langProfilesByLanguage are updated after each write, so a second save updates the same records
 * instead of creating new ones.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Analytics;
using static AlmeBex.Core.Analytics.CourseLevels;
using static AlmeBex.Core.Analytics.ExposureScales;
using static AlmeBex.Core.Analytics.Languages;
using static AlmeBex.Core.Analytics.SchoolLevels;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Consent;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public partial class ReaderProfileViewModel : ObservableObject
{
    private readonly IReaderProfileRepository _profiles;
    private readonly IReaderLanguageProfileRepository _langProfiles;
    private readonly IAssessmentMarkRepository _marks;
    private readonly IAuthService _auth;
    private readonly IUserRepository _users;
    private readonly LocalSurveyPromptStore _snooze;
    private readonly IAsrCorpusConsentService _asrCorpus;
    /// <summary>
    /// Optional: the constructor defaults it to null, so code using it has to allow for its
    /// absence.
    /// </summary>
    private readonly ISchoolTermRepository? _terms;
    private readonly ILogger<ReaderProfileViewModel> _logger;

    /// <summary>
    /// The profile that SaveAsync edits and saves. Reusing it keeps the original CreatedAt, and a
    /// later save updates the same object.
    /// </summary>
    private ReaderProfile? _existing;
    private bool _hadProfile;
    /// <summary>
    /// Keys are compared ordinally without case, so language codes that differ only in letter case
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, ReaderProfile> _profilesByLanguage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-language profiles already known for the reader. SaveMarksAndTuitionAsync updates these
    /// objects in place and also scans them to clear the hours of languages that no longer have a
    /// tuition row.
    /// </summary>
    private readonly Dictionary<string, ReaderLanguageProfile> _langProfilesByLanguage = new(StringComparer.OrdinalIgnoreCase);
    private bool _suppressLanguageReload;

    [ObservableProperty] private string? introOtherText;

    /// <summary>
    /// Each list is created once and never replaced. TuitionRow and MarkEntryRow receive these same
    /// instances, so changes to the contents show up in every row.
    /// </summary>
    private readonly ObservableCollection<ScaleChoice> _homeOptions = new();
    private readonly ObservableCollection<ScaleChoice> _outsideOptions = new();
    private readonly ObservableCollection<ScaleChoice> _leisureOptions = new();
    private readonly ObservableCollection<ScaleChoice> _mediaOptions = new();
    private readonly ObservableCollection<CourseChoice> _courseOptions = new();
    private readonly ObservableCollection<SchoolChoice> _schoolOptions = new();
    private readonly ObservableCollection<PromptLanguageChoice> _promptLanguageOptions = new();
    private readonly ObservableCollection<LanguageChoice> _writingLanguageOptions = new();
    private readonly ObservableCollection<LanguageChoice> _languageOptions = new();
    private readonly ObservableCollection<MonthChoice> _monthOptions = new();
    private readonly ObservableCollection<SchoolYearStartChoice> _schoolYearStartOptions = new();
    private readonly ObservableCollection<LanguageChoice> _profileLanguageOptions = new();
    private readonly ObservableCollection<TuitionRow> _tuition = new();
    private readonly ObservableCollection<MarkItem> _marksList = new();
    /// <summary>
    /// Mark entry rows being filled in. RemoveMarkRow never lets this drop below one row.
    /// </summary>
    private readonly ObservableCollection<MarkEntryRow> _newMarks = new();

    public ReaderProfileViewModel(
        IReaderProfileRepository profiles,
        IReaderLanguageProfileRepository langProfiles,
        IAssessmentMarkRepository marks,
        IAuthService auth,
        IUserRepository users,
        LocalSurveyPromptStore snooze,
        IAsrCorpusConsentService asrCorpus,
        ILogger<ReaderProfileViewModel> logger,
        ISchoolTermRepository? terms = null)
    {
        _profiles = profiles;
        _langProfiles = langProfiles;
        _marks = marks;
        _auth = auth;
        _users = users;
        _snooze = snooze;
        _asrCorpus = asrCorpus;
        _logger = logger;
        _terms = terms;
    }

    public event EventHandler? CloseRequested;

    public ObservableCollection<ScaleChoice> HomeOptions => _homeOptions;
    public ObservableCollection<ScaleChoice> OutsideOptions => _outsideOptions;
    public ObservableCollection<ScaleChoice> LeisureOptions => _leisureOptions;
    public ObservableCollection<ScaleChoice> MediaOptions => _mediaOptions;
    public ObservableCollection<CourseChoice> CourseOptions => _courseOptions;
    public ObservableCollection<SchoolChoice> SchoolOptions => _schoolOptions;
    public ObservableCollection<PromptLanguageChoice> PromptLanguageOptions => _promptLanguageOptions;
    public ObservableCollection<LanguageChoice> WritingLanguageOptions => _writingLanguageOptions;
    public ObservableCollection<LanguageChoice> LanguageOptions => _languageOptions;
    public ObservableCollection<MonthChoice> MonthOptions => _monthOptions;
    public ObservableCollection<SchoolYearStartChoice> SchoolYearStartOptions => _schoolYearStartOptions;
    public ObservableCollection<LanguageChoice> ProfileLanguageOptions => _profileLanguageOptions;

    [ObservableProperty] private LanguageChoice? selectedProfileLanguage;
    [ObservableProperty] private CourseChoice? selectedProfileCourse;
    [ObservableProperty] private bool showProfileLanguagePicker;

    [ObservableProperty] private string? homeQuestion;
    [ObservableProperty] private string? outsideQuestion;
    [ObservableProperty] private string? leisureQuestion;
    [ObservableProperty] private string? mediaQuestion;

    public ObservableCollection<TuitionRow> Tuition => _tuition;

    [ObservableProperty] private ScaleChoice? selectedHome;
    [ObservableProperty] private ScaleChoice? selectedOutside;
    [ObservableProperty] private ScaleChoice? selectedLeisure;
    [ObservableProperty] private ScaleChoice? selectedMedia;
    /// <summary>
    /// IsMarksOnly feeds CanSave, so a change must refresh SaveCommand's enabled state.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [ObservableProperty] private bool isMarksOnly;
    [ObservableProperty] private ReaderProfileAddressee addressee;
    [ObservableProperty] private bool isAdultSelf;
    [ObservableProperty] private string? marksOnlyPrompt;

    /// <summary>
    /// True only when the form addresses the reader themselves and was opened from the auth gate.
    /// </summary>
    public bool ShowConsentHint => Addressee == ReaderProfileAddressee.Self && FromAuthGate;

    // ---- Help improve dyslexia diagnosis (ASR corpus donation) toggle ----
    [ObservableProperty] private bool _showAsrCorpus;
    [ObservableProperty] private string? _asrCorpusName;
    [ObservableProperty] private bool _asrCorpusGranted;
    [ObservableProperty] private bool _asrCorpusConfirmWithdraw;
    [ObservableProperty] private string? _asrCorpusStatus;
    private bool _asrCorpusSuppressChange;

    [ObservableProperty] private bool fromAuthGate;
    [ObservableProperty] private int askNumber;
    [ObservableProperty] private bool showBirthDate;
    [ObservableProperty] private bool showTermDates;
    [ObservableProperty] private DateTimeOffset? termStart1;
    [ObservableProperty] private DateTimeOffset? termStart2;
    [ObservableProperty] private DateTimeOffset? termStart3;
    [ObservableProperty] private DateTimeOffset? termStart4;
    private IReadOnlyList<DateOnly>? _storedTermStarts;
    [ObservableProperty] private DateTimeOffset? birthDate;
    [ObservableProperty] private bool showCurrentSchoolLevel;
    [ObservableProperty] private SchoolChoice? currentSchoolLevel;
    [ObservableProperty] private SchoolYearStartChoice? schoolYearStartMonthChoice;
    [ObservableProperty] private bool showCompositionPromptLanguage;
    [ObservableProperty] private PromptLanguageChoice? compositionPromptChoice;
    [ObservableProperty] private LanguageChoice? writingLanguageChoice;
    private string? _storedCompositionLanguage;
    private string? _storedCompositionPromptLanguage;
    private int _schoolYearStartMonth;
    [ObservableProperty] private string? editingForText;

    /// <summary>
    /// Each text is looked up by key, and the given English text is the fallback.
    /// </summary>
    public string AsrCorpusToggleHeader => AlmeBex.Strings.L(
        "profile.useForDyslexia",
        "Use my answers to help improve dyslexia diagnosis");

    public string AsrCorpusWhyBody => AlmeBex.Strings.L(
        "profile.whyBody",
        "We want an unbiased assessment for exactly who is reading: if identical results turn out to be dyslexic or typical, platform-specific, or first-language-specific, then the numbers we show you are meaningless. By sharing your voice, people who know about this platform, OS, and language will create even better assessments for those to come.");

    /// <summary>
    /// {0} in the text is filled with the recipient name passed as the last argument.
    /// </summary>
    public string AsrCorpusIfOn => AlmeBex.Strings.L(
        "profile.ifOn",
        "If you turn this on: the voice recordings from this question only, to {0}. We copy a small per-test summary (comprehensible speaking wpm, number of tests, profile) - we will never copy your test results without consent, and never recognised or transcribed speech. Your identity and contact details are not passed on.",
        AsrSpeechToText.Api.DataRetention.ConsentWording.RecipientName);

    public string AsrCorpusChangeMind => AlmeBex.Strings.L(
        "profile.changeMind",
        "You can change your mind at any time in Profile. Turning this off stops future tests being copied - and asks {0} to delete all your recordings (within about 10 minutes - until then they remain available to those who have already received them).",
        AsrSpeechToText.Api.DataRetention.ConsentWording.RecipientName);

    public string AsrCorpusWithdrawTitle => AlmeBex.Strings.L("profile.withdrawTitle", "Stop sharing and delete my recordings?");

    public string AsrCorpusWithdrawBody => AlmeBex.Strings.L(
        "profile.withdrawBody",
        "Future tests will no longer be copied, and {0} will be asked to delete recordings we have already sent it. Tests you have already shared help improve assessment up to now - they are not taken back.",
        AsrSpeechToText.Api.DataRetention.ConsentWording.RecipientName);

    public string AsrCorpusWithdrawConfirmLabel => AlmeBex.Strings.L("profile.withdrawConfirm", "Yes, stop sharing");

    public ObservableCollection<MarkItem> Marks => _marksList;
    public ObservableCollection<MarkEntryRow> NewMarks => _newMarks;
    [ObservableProperty] private bool hasNoMarks;
    /// <summary>
    /// ConsentChecked and IsBusy both feed CanSave, so either one changing must re-evaluate
    /// SaveCommand.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [ObservableProperty] private bool consentChecked;
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    [RelayCommand]
    private void RemoveMarkRow(MarkEntryRow row)
    {
        // At least one entry row always stays, so removing the last row does nothing.
        if (_newMarks.Count <= 1)
        {
            return;
        }
        _newMarks.Remove(row);
    }

    [RelayCommand]
    private void RemoveTuitionRow(TuitionRow row)
    {
        // Nothing is deleted here. The next save clears the stored hours of any language that no
        // remaining row picks.
        _tuition.Remove(row);
    }

    /// <summary>The survey bracket the saved answers belong to (the table's CHECK, v30).</summary>
    private const int SurveyVersion = 30;

    /// <summary>A marks-only form needs no consent; the survey form does.</summary>
    private bool CanSave() => !IsBusy && (IsMarksOnly || ConsentChecked);

    /// <summary>Stores the survey answers as the reader's profile, with the birth date and school level when given.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Without a target user id the method returns at once, and IsBusy is never set.
        if (_target is not { } userId) return;
        // Setting IsBusy disables SaveCommand through CanSave, so a second save cannot start while
        // this one awaits.
        IsBusy = true;
        StatusMessage = null;
        try
        {
            if (!IsMarksOnly)
            {
                var now = DateTimeOffset.UtcNow;
                var profile = _existing ?? new ReaderProfile { UserId = userId, CreatedAt = now };
                // Each answer falls back to the stored value when nothing is selected, so skipping
                // a question keeps an earlier answer instead of erasing it.
                profile.Language = SelectedProfileLanguage?.Code ?? profile.Language;
                profile.HomeChinese = SelectedHome?.Value ?? profile.HomeChinese;
                profile.OutsideChinese = SelectedOutside?.Value ?? profile.OutsideChinese;
                profile.LeisureReadingChinese = SelectedLeisure?.Value ?? profile.LeisureReadingChinese;
                profile.MediaChinese = SelectedMedia?.Value ?? profile.MediaChinese;
                // Consent is stamped on every survey save with the signed-in user, who may differ
                // from userId.
                profile.ConsentedBy = _auth.CurrentUserId;
                profile.ConsentedAt = now;
                profile.UpdatedAt = now;
                await _profiles.SaveAsync(profile, SurveyVersion);
                // Caching the saved object makes the next save update it rather than build a new
                // profile.
                _existing = profile;
                _hadProfile = true;
                // Only the date part of the picked value is kept. The birth date is stored only
                // when one is picked, so leaving it empty keeps any stored date.
                if (BirthDate is { } birth)
                    await _profiles.SetBirthDateAsync(userId, DateOnly.FromDateTime(birth.Date));
                // The school level is stored only when a choice with a code is picked. The start
                // month may still be null.
                if (CurrentSchoolLevel?.Code is { } level)
                    await _profiles.SetCurrentSchoolLevelAsync(userId, level, SchoolYearStartMonthChoice?.Month);
            }
            // By this point the survey part is already stored. An incomplete row keeps the form
            // open, with the row's own error text and no status message.
            if (!await SaveMarksAndTuitionAsync(userId)) return;
            StatusMessage = "Saved.";
            // The form closes only after every step has succeeded.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save the reader profile");
            StatusMessage = "Couldn't save. Check your connection and try again.";
        }
        finally
        {
            // Runs on every path, including both early returns, so the command is always
            // re-enabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adds each filled-in mark row as the reader's mark for its language and month, and stores each
    /// tuition row's hours on the reader's profile for its language; a removed tuition row clears its
    /// language's hours. False when a row is incomplete; that row says why.
    /// </summary>
    private async Task<bool> SaveMarksAndTuitionAsync(Guid userId)
    {
        // One bad row does not stop the others: valid rows are still written, and the method only
        // reports false at the end.
        var complete = true;
        // Rows with an empty mark are skipped entirely, so the blank row that always remains never
        // shows an error.
        foreach (var row in _newMarks.Where(r => !string.IsNullOrWhiteSpace(r.MarkText)))
        {
            // All four parts are required, and numbers parse with the current culture. For
            // example, mark "7" and max "10" pass, but a missing month fails the row.
            if (row.SelectedReportMonth is { } month && row.SelectedLanguage?.Code is { } language
                && double.TryParse(row.MarkText, out var mark) && double.TryParse(row.MarkMaxText, out var max))
            {
                row.ErrorText = null;
                // TermLabel is empty, and both TermDate and ReportMonth take the picked month. An
                // unpicked course or school level is stored as an empty string.
                await _marks.AddAsync(new AssessmentMark
                {
                    Id = Guid.NewGuid(), UserId = userId, Language = language, TermLabel = "", TermDate = month.Month, ReportMonth = month.Month,
                    CourseLevel = row.SelectedCourse?.Code ?? "", SchoolLevel = row.SelectedSchoolLevel?.Code ?? "",
                    Mark = mark, MarkMax = max, RecordedBy = _auth.CurrentUserId,
                });
            }
            else
            {
                row.ErrorText = "Pick the month and language, and give the mark and what it is out of.";
                complete = false;
            }
        }
        // A row counts once it has a language or any hours text. A fully blank row concatenates to
        // an empty string and is ignored.
        foreach (var row in _tuition.Where(r => r.SelectedLanguage is not null || !string.IsNullOrWhiteSpace(r.IndividualHoursText + r.GroupHoursText)))
        {
            // Unparsable or empty hours become null. For example, "2" and "" give individual 2 and
            // group null, and that row is still valid.
            double? alone = double.TryParse(row.IndividualHoursText, out var a) ? a : null;
            double? group = double.TryParse(row.GroupHoursText, out var g) ? g : null;
            // A language and at least one parsed number are needed.
            if (row.SelectedLanguage?.Code is { } language && (alone is not null || group is not null))
            {
                row.ErrorText = null;
                // The cached profile is reused so the upsert updates the existing record with its
                // other fields unchanged.
                var profile = _langProfilesByLanguage.GetValueOrDefault(language) ?? new ReaderLanguageProfile { UserId = userId, Language = language };
                (profile.TuitionIndividualHours, profile.TuitionGroupHours) = (alone, group);
                await _langProfiles.UpsertAsync(profile);
                // Updating the cache keeps the removal pass below working on current objects.
                _langProfilesByLanguage[language] = profile;
            }
            else
            {
                row.ErrorText = "Pick the language and give the hours a week.";
                complete = false;
            }
        }
        // Any cached profile that has tuition but whose language no row picks gets both hours
        // cleared. The language match here is exact and case-sensitive, and a row with an error
        // still counts as picking its language.
        foreach (var removed in _langProfilesByLanguage.Values.Where(p => p.HasAnyTuition && _tuition.All(r => r.SelectedLanguage?.Code != p.Language)))
        {
            (removed.TuitionIndividualHours, removed.TuitionGroupHours) = (null, null);
            await _langProfiles.UpsertAsync(removed);
        }
        // This is false if any counted row was incomplete, even though other rows were saved.
        return complete;
    }

    [RelayCommand]
    private void AskLater()
    {
        // Closes without recording anything, so the prompt can be shown again later.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void NoThanks()
    {
        // The dismissal is recorded before CloseRequested fires, so a handler that reacts to the
        // close already sees the dismissed state.
        if (_auth.CurrentUserId is { } userId) _snooze.Dismiss(userId);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Value is what gets stored on the profile's answer fields. Label is only for display.
    /// </summary>
    public sealed class ScaleChoice
    {
        public string? Value
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Month becomes both TermDate and ReportMonth of a saved mark.
    /// </summary>
    public sealed class MonthChoice
    {
        public DateOnly Month
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Code is stored as a mark's CourseLevel, or as an empty string when no course is picked.
    /// </summary>
    public sealed class CourseChoice
    {
        public string? Code
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Pairs a language code with its display label for the prompt language picker.
    /// </summary>
    public sealed class PromptLanguageChoice
    {
        public string? Code
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Code goes to SetCurrentSchoolLevelAsync and to a mark's SchoolLevel.
    /// </summary>
    public sealed class SchoolChoice
    {
        public string? Code
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Month is passed as the school year's start month when a current school level is saved.
    /// </summary>
    public sealed class SchoolYearStartChoice
    {
        public int Month
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Code is the key for the profile language, a mark's language and the tuition lookup in
    /// _langProfilesByLanguage.
    /// </summary>
    public sealed class LanguageChoice
    {
        public string? Code
        {
            get;
            init;
        }

        public string? Label
        {
            get;
            init;
        }
    }

    public sealed partial class TuitionRow : ObservableObject
    {
        /// <summary>
        /// The row keeps the view model's shared language list, so every row offers the same,
        /// current choices.
        /// </summary>
        private readonly ObservableCollection<LanguageChoice> _languages;

        public TuitionRow(ObservableCollection<LanguageChoice> languages)
        {
            _languages = languages;
        }

        public ObservableCollection<LanguageChoice> LanguageOptions => _languages;

        [ObservableProperty] private LanguageChoice? selectedLanguage;
        /// <summary>
        /// The hour fields are kept as text and parsed only at save time. Text that does not parse
        /// is treated as no value.
        /// </summary>
        [ObservableProperty] private string? individualHoursText;
        [ObservableProperty] private string? groupHoursText;
        /// <summary>
        /// Set by SaveMarksAndTuitionAsync when the row is incomplete, and cleared once it saves.
        /// </summary>
        [ObservableProperty] private string? errorText;
    }

    public sealed partial class MarkEntryRow : ObservableObject
    {
        /// <summary>
        /// Each option list is the view model's shared collection, so all rows stay in step with
        /// it.
        /// </summary>
        private readonly ObservableCollection<MonthChoice> _months;

        private readonly ObservableCollection<SchoolChoice> _schools;

        private readonly ObservableCollection<CourseChoice> _courses;
        private readonly ObservableCollection<LanguageChoice> _languages;

        public MarkEntryRow(
            ObservableCollection<MonthChoice> months,
            ObservableCollection<SchoolChoice> schools,
            ObservableCollection<CourseChoice> courses,
            ObservableCollection<LanguageChoice> languages)
        {
            _months = months;
            _schools = schools;
            _courses = courses;
            _languages = languages;
        }

        public ObservableCollection<MonthChoice> MonthOptions => _months;
        public ObservableCollection<SchoolChoice> SchoolOptions => _schools;
        public ObservableCollection<CourseChoice> CourseOptions => _courses;
        public ObservableCollection<LanguageChoice> LanguageOptions => _languages;

        [ObservableProperty] private MonthChoice? selectedReportMonth;
        [ObservableProperty] private LanguageChoice? selectedLanguage;
        [ObservableProperty] private SchoolChoice? selectedSchoolLevel;
        [ObservableProperty] private CourseChoice? selectedCourse;
        /// <summary>
        /// The mark and its maximum are free text and are checked only when the form is saved.
        /// </summary>
        [ObservableProperty] private string? markText;

        [ObservableProperty] private string?
            markMaxText;

        /// <summary>
        /// Filled with the reason the row could not be saved, and cleared on a successful save.
        /// </summary>
        [ObservableProperty] private string? errorText;
    }

    /// <summary>
    /// Describes one stored mark. Each value is set once when the item is created.
    /// </summary>
    public sealed class MarkItem
    {
        public Guid MarkId
        {
            get;
            init;
        }

        public string? Language
        {
            get;
            init;
        }

        public DateOnly ReportMonth
        {
            get;
            init;
        }

        public string? TermLabel
        {
            get;
            init;
        }

        public string? Detail
        {
            get;
            init;
        }
    }
}
