using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>Loading the form and deleting the profile.</summary>
public partial class ReaderProfileViewModel
{
    /// <summary>Set by the first delete tap; the second tap deletes the profile.</summary>
    [ObservableProperty] private bool awaitingDeleteConfirm;

    /// <summary>The reader the page edits: the request's target, else the signed-in account.</summary>
    private Guid? _target;

    /// <summary>Fills the pickers and shows the reader's saved answers, birth date, marks and recording-sharing choice.</summary>
    public async Task LoadAsync(ReaderProfileRequest? request = null)
    {
        _target = request?.TargetUserId ?? _auth.CurrentUserId;
        if (_target is not { } userId) return;
        IsMarksOnly = request?.MarksOnly ?? false;
        FromAuthGate = request?.FromAuthGate ?? false;
        AskNumber = request?.AskNumber ?? 0;
        HomeQuestion = AlmeBex.Strings.L("profile.homeQuestion", "How much Chinese is spoken at home?");
        OutsideQuestion = AlmeBex.Strings.L("profile.outsideQuestion", "How much Chinese do you meet outside home?");
        LeisureQuestion = AlmeBex.Strings.L("profile.leisureQuestion", "How much Chinese do you read for fun?");
        MediaQuestion = AlmeBex.Strings.L("profile.mediaQuestion", "How much Chinese media do you follow?");
        Fill(_homeOptions, ExposureScales.HomeChinese.Select(Scale));
        Fill(_outsideOptions, ExposureScales.OutsideChinese.Select(Scale));
        Fill(_leisureOptions, ExposureScales.LeisureReadingChinese.Select(Scale));
        Fill(_mediaOptions, ExposureScales.MediaChinese.Select(Scale));
        Fill(_courseOptions, CourseLevels.All.Select(c => new CourseChoice { Code = c.Code, Label = AlmeBex.Strings.L(c.LabelKey, c.Code) }));
        Fill(_schoolOptions, SchoolLevels.All.Select(s => new SchoolChoice { Code = s.Code, Label = AlmeBex.Strings.L(s.LabelKey, $"Year {s.Notation}") }));
        Fill(_profileLanguageOptions, Languages.All.Select(l => new LanguageChoice
            { Code = l.Code, Label = AlmeBex.Strings.L(l.LabelKey, CultureInfo.GetCultureInfo(l.Code).EnglishName) }));
        Fill(_schoolYearStartOptions, Enumerable.Range(1, 12).Select(m => new SchoolYearStartChoice
            { Month = m, Label = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m) }));
        ShowProfileLanguagePicker = _profileLanguageOptions.Count > 1;
        Fill(_languageOptions, _profileLanguageOptions);
        var thisMonth = DateOnly.FromDateTime(DateTime.Today.AddDays(1 - DateTime.Today.Day));
        Fill(_monthOptions, Enumerable.Range(0, 12).Select(i => thisMonth.AddMonths(-i))
            .Select(m => new MonthChoice { Month = m, Label = m.ToString("MMMM yyyy", CultureInfo.CurrentCulture) }));
        Fill(_newMarks, [new MarkEntryRow(_monthOptions, _schoolOptions, _courseOptions, _languageOptions)]);
        Fill(_tuition, [new TuitionRow(_languageOptions)]);
        ShowBirthDate = true;
        ShowCurrentSchoolLevel = true;
        IsBusy = true;
        StatusMessage = null;
        try
        {
            EditingForText = userId == _auth.CurrentUserId ? _auth.CurrentDisplayName
                : (await _users.GetAllAsync()).FirstOrDefault(u => u.Id == userId)?.DisplayName;
            _profilesByLanguage.Clear();
            foreach (var language in Languages.All)
                if (await _profiles.GetAsync(userId, language.Code) is { } saved)
                    _profilesByLanguage[language.Code] = saved;
            _hadProfile = _profilesByLanguage.Count > 0;
            SelectedProfileLanguage = _profileLanguageOptions.FirstOrDefault(l => _profilesByLanguage.ContainsKey(l.Code!))
                ?? _profileLanguageOptions.FirstOrDefault(l => l.Code == Languages.Default);
            ShowProfile(SelectedProfileLanguage?.Code);
            BirthDate = await _profiles.GetBirthDateAsync(userId) is { } birth ? new DateTimeOffset(birth.ToDateTime(TimeOnly.MinValue)) : null;
            var (schoolLevel, startMonth) = await _profiles.GetCurrentSchoolLevelAsync(userId);
            CurrentSchoolLevel = _schoolOptions.FirstOrDefault(s => s.Code == schoolLevel);
            SchoolYearStartMonthChoice = _schoolYearStartOptions.FirstOrDefault(m => m.Month == startMonth);
            Fill(_marksList, (await _marks.GetForUserAsync(userId)).OrderByDescending(m => m.ReportMonth).Select(m => new MarkItem
            {
                MarkId = m.Id, Language = m.Language, ReportMonth = m.ReportMonth, TermLabel = m.TermLabel,
                Detail = $"{m.Mark:0.#} / {m.MarkMax:0.#} · {m.CourseLevel} · {m.ReportMonth:MMM yyyy}",
            }));
            HasNoMarks = _marksList.Count == 0;
            _langProfilesByLanguage.Clear();
            foreach (var saved in await _langProfiles.GetForUserAsync(userId))
                _langProfilesByLanguage[saved.Language] = saved;
            if (_langProfilesByLanguage.Values.Any(p => p.HasAnyTuition))
                Fill(_tuition, _langProfilesByLanguage.Values.Where(p => p.HasAnyTuition).Select(p => new TuitionRow(_languageOptions)
                {
                    SelectedLanguage = _languageOptions.FirstOrDefault(l => l.Code == p.Language),
                    IndividualHoursText = p.TuitionIndividualHours?.ToString(),
                    GroupHoursText = p.TuitionGroupHours?.ToString(),
                }));
            _asrCorpusSuppressChange = true;
            AsrCorpusGranted = await _asrCorpus.IsGrantedAsync(userId);
            ShowAsrCorpus = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load the reader profile");
            StatusMessage = "Couldn't load the profile. Check your connection and try again.";
        }
        finally
        {
            _asrCorpusSuppressChange = false;
            IsBusy = false;
        }
    }

    /// <summary>Deletes the reader's profile for the chosen language.</summary>
    public async Task DeleteAsync()
    {
        AwaitingDeleteConfirm = false;
        if (_target is not { } userId || _existing is null) return;
        IsBusy = true;
        try
        {
            await _profiles.DeleteAsync(userId, _existing.Language);
            _profilesByLanguage.Remove(_existing.Language);
            _hadProfile = _profilesByLanguage.Count > 0;
            ShowProfile(SelectedProfileLanguage?.Code);
            StatusMessage = "Profile deleted.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete the reader profile");
            StatusMessage = "Couldn't delete the profile. Check your connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedProfileLanguageChanged(LanguageChoice? value)
    {
        if (!_suppressLanguageReload) ShowProfile(value?.Code);
    }

    partial void OnAsrCorpusGrantedChanged(bool value)
    {
        if (!_asrCorpusSuppressChange) _ = SetAsrCorpusAsync(value);
    }

    private async Task SetAsrCorpusAsync(bool granted)
    {
        if (_target is not { } userId) return;
        try
        {
            var result = await _asrCorpus.SetAsync(userId, granted);
            AsrCorpusStatus = result.Granted
                ? $"Sharing is on ({result.Enrolled} recordings shared)."
                : $"Sharing is off ({result.Removed} recordings to be deleted).";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to change the recording-sharing choice");
            AsrCorpusStatus = "Couldn't change this. Check your connection and try again.";
        }
    }

    /// <summary>Shows the saved answers for <paramref name="language"/>, or none when it has no profile.</summary>
    private void ShowProfile(string? language)
    {
        _existing = language is not null && _profilesByLanguage.TryGetValue(language, out var saved) ? saved : null;
        SelectedHome = _homeOptions.FirstOrDefault(o => o.Value == _existing?.HomeChinese);
        SelectedOutside = _outsideOptions.FirstOrDefault(o => o.Value == _existing?.OutsideChinese);
        SelectedLeisure = _leisureOptions.FirstOrDefault(o => o.Value == _existing?.LeisureReadingChinese);
        SelectedMedia = _mediaOptions.FirstOrDefault(o => o.Value == _existing?.MediaChinese);
        ConsentChecked = _existing?.ConsentedAt is not null;
    }

    private static ScaleChoice Scale(ExposureScales.ScaleOption o) => new() { Value = o.Value, Label = AlmeBex.Strings.L(o.LabelKey, o.Value) };

    private static void Fill<T>(ObservableCollection<T> list, IEnumerable<T> items)
    {
        list.Clear();
        foreach (var item in items) list.Add(item);
    }
}
