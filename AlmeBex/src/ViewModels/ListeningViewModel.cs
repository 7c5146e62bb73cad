using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Listening;
using AlmeBex.Core.CloudBackend.Comprehension;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using Voice = AlmeBex.ViewModels.ListeningVoiceSelector;
using Level = AlmeBex.ViewModels.ListeningLevelService;

namespace AlmeBex.ViewModels;

/// <summary>
/// Listening mode. The learner hears a short passage from one of their books, answers
/// comprehension questions about it, and gets a verdict. Each session is recorded through the
/// listening session repository and syncs like reading and speaking.
/// </summary>
public partial class ListeningViewModel : ObservableObject
{
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly ISessionRepository _sessions;
    private readonly IComprehensionCheckService _comprehension;
    private readonly IListeningSessionRepository _listening;
    private readonly IAuthService _auth;
    private readonly Services.ITextToSpeechService? _tts;
    private readonly Services.IReadAloudSpeaker _speaker;
    private readonly Core.CloudBackend.Assistant.ICloudTtsService? _cloudTts;
    private readonly Services.IReadAloudSettings? _readAloud;
    private readonly Core.Localization.ILanguageService? _language;
    private readonly ILogger<ListeningViewModel> _logger;

    /// <summary>
    /// Passages the learner can hear — one per book, taken from the book's first page with text.
    /// Populated in <see cref="LoadAsync"/>; bound to a ComboBox.
    /// </summary>
    public ObservableCollection<PassageOption> Passages { get; } = new();

    /// <summary>
    /// Passages not filtered by language — one entry per book's first page, kept so
    /// <see cref="LanguageOptions"/> can be re-derived when new books load in.
    /// </summary>
    private readonly List<PassageOption> _allPassages = new();

    /// <summary>
    /// The distinct languages the learner has passages in. Only exposed as a filter when the
    /// passage pool spans more than one language.
    /// </summary>
    public ObservableCollection<LanguageFilterOption> LanguageOptions { get; } = new();

    /// <summary>
    /// Selected passage-language filter; re-derives <see cref="Passages"/> whenever changed. The current
    /// selection is preserved across rebuilds when it still matches a live language option;
    /// otherwise it falls back to the first option.
    /// </summary>
    [ObservableProperty]
    private LanguageFilterOption? selectedLanguage;

    /// <summary>
    /// True only when the passage pool spans more than one language — drives whether the
    /// language ComboBox is shown at all.
    /// </summary>
    [ObservableProperty]
    private bool showLanguageFilter;

    /// <summary>
    /// Guard flag — suppresses nested raise-on-rebuild while
    /// <see cref="UpdateLanguageOptions"/> reassigns <see cref="SelectedLanguage"/> to preserve
    /// the learner's choice across re-derives.
    /// </summary>
    private bool _rebuildingLanguageOptions;

    /// <summary>The voices that speak the selected passage's language; bound to the Voice box.</summary>
    public ObservableCollection<VoiceOption> Voices { get; } = new();

    /// <summary>The voice the passage is heard in; the learner may pick another.</summary>
    [ObservableProperty]
    private VoiceOption? selectedVoice;

    /// <summary>The playback speeds offered in the Speed box.</summary>
    public IReadOnlyList<SpeedOption> Speeds { get; } =
        [new(0.5, "0.5×"), new(0.75, "0.75×"), new(1.0, "1×"), new(1.25, "1.25×"), new(1.5, "1.5×")];

    /// <summary>The speed the passage is played at; starts at the learner's read-aloud rate.</summary>
    [ObservableProperty]
    private SpeedOption? selectedSpeed;

    /// <summary>Whether each passage is its book's whole text rather than its first page.</summary>
    [NotifyPropertyChangedFor(nameof(AllLabel))]
    [NotifyPropertyChangedFor(nameof(ChapterLabel))]
    [ObservableProperty]
    private bool wholeBook;

    public string AllLabel => WholeBook ? "✓ Whole book" : "Whole book";

    public string ChapterLabel => WholeBook ? "First page" : "✓ First page";

    public string ReplayLabel => PlaysUsed == 0 ? "Play the passage" : "Play the passage again";

    /// <summary>
    /// The current passage's comprehension questions.
    /// </summary>
    public ObservableCollection<ListeningQuestionVm> Questions { get; } = new();

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private string? errorMessage;

    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [ObservableProperty]
    private PassageOption? selectedPassage;

    /// <summary>
    /// The learner is picking a passage and has not started the listening session yet.
    /// </summary>
    [ObservableProperty]
    private bool isSetup = true;

    /// <summary>
    /// After Start: the playback controls are shown above the questions.
    /// </summary>
    [ObservableProperty]
    private bool isListening;

    /// <summary>
    /// The answers have been checked and the verdict is shown.
    /// </summary>
    [ObservableProperty]
    private bool isResult;

    /// <summary>
    /// Passage-audio plays already used this session.
    /// Counted per spoken passage (see <see cref="SpeakAsync"/>).
    /// </summary>
    [ObservableProperty]
    private int playsUsed;

    /// <summary>True while the passage is being spoken, so 'Listen' can read as 'Stop'.</summary>
    [ObservableProperty]
    private bool isSpeaking;

    /// <summary>
    /// Whether the device has no voice for the selected passage's language.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [ObservableProperty]
    private bool noVoiceForLanguage = false;

    /// <summary>
    /// True when the learner hasn't taken the reading level test yet, so this session
    /// ran on the default first-timer rung rather than a measured one.
    /// </summary>
    [ObservableProperty]
    private bool levelNotCalibrated;

    /// <summary>Score/breakdown line for the result view — set on submission.</summary>
    [ObservableProperty]
    private string? resultSummary;

    /// <summary>
    /// The passage text shown with the questions.
    /// </summary>
    [ObservableProperty]
    private string? passageText;

    private ListeningVoiceSource _voiceSource = ListeningVoiceSource.OnDevice;
    private string? _resolvedVoiceId;
    private ListeningRung _rung = ListeningLevelService.DefaultRung;
    private DateTimeOffset _startedAt;
    private IReadOnlyList<ComprehensionItem> _items = [];
    /// <summary>The session row saved at Start; Submit saves it again, scored, under the same id.</summary>
    private ListeningSession? _session;
    private Task<Guid>? _sessionSaved;
    /// <summary>
    /// Points at the latest playback only; StopSpeaking or SpeakAsync's finally disposes it,
    /// whichever finds it current.
    /// </summary>
    private CancellationTokenSource? _speechCts;

    public ListeningViewModel(
        IBookRepository books,
        IPageRepository pages,
        ISessionRepository sessions,
        IComprehensionCheckService comprehension,
        IListeningSessionRepository listening,
        IAuthService auth,
        ILogger<ListeningViewModel> logger,
        Services.ITextToSpeechService? tts = null,
        Services.IReadAloudSpeaker? speaker = null,
        Core.CloudBackend.Assistant.ICloudTtsService? cloudTts = null,
        Services.IReadAloudSettings? readAloud = null,
        Core.Localization.ILanguageService? language = null)
    {
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _comprehension = comprehension;
        _listening = listening;
        _auth = auth;
        _tts = tts;
        // A no-op speaker stands in when none is injected, so StopSpeaking and playback can call
        // it without null checks.
        _speaker = speaker ?? new Services.NoOpReadAloudSpeaker();
        _cloudTts = cloudTts;
        _readAloud = readAloud;
        _language = language;
        _logger = logger;
        SelectedSpeed = Speeds.MinBy(o => Math.Abs(o.Rate - (_readAloud?.SpeedRate ?? 1.0)));
    }

    /// <summary>CanStart: can pick a passage and start once loaded and not busy.</summary>
    public bool CanStart => SelectedPassage is not null && !IsBusy && !NoVoiceForLanguage;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public string PlaysLabel => $"Plays: {PlaysUsed}";

    /// <summary>
    /// Derives the language filter options from the current <see cref="_allPassages"/>, and
    /// re-derives <see cref="Passages"/> from them — so passages that load in later
    /// (<see cref="LoadAsync"/>) join in. Shows no filter when the current pool spans fewer than
    /// two languages.
    /// </summary>
    private void UpdateLanguageOptions()
    {
        var previouslySelected = SelectedLanguage;
        // Codes are trimmed and lowercased before Distinct, so "ES ", "es" and "Es" collapse into
        // one "es" option; blank codes yield no option.
        var options = _allPassages
            .Select(p => (p.Book.Language ?? "").Trim().ToLowerInvariant())
            .Where(c => c.Length > 0)
            .Distinct()
            .OrderBy(c => c, StringComparer.Ordinal)
            .Select(c => new LanguageFilterOption(c, DisplayNameFor(c)))
            .ToList();

        LanguageOptions.Clear();
        foreach (var option in options)
            LanguageOptions.Add(option);

        // A single language has nothing to filter by — only show the filter when there is
        // more than one distinct language to choose between.
        ShowLanguageFilter = options.Count > 1;

        // Assigning SelectedLanguage would fire OnSelectedLanguageChanged and filter mid-rebuild;
        // the flag suppresses that, and the unconditional ApplyLanguageFilter below runs once
        // instead. The call is needed anyway because reassigning the same instance raises no
        // change.
        _rebuildingLanguageOptions = true;
        try
        {
            SelectedLanguage = previouslySelected is not null
                                  && options.Any(o => o.Code == previouslySelected.Code)
                   ? previouslySelected
                   : options.FirstOrDefault();
        }
        finally
        {
            _rebuildingLanguageOptions = false;
        }

        ApplyLanguageFilter();
    }

    /// <summary>
    /// Rebuilds <see cref="Passages"/> from <see cref="_allPassages"/>, keeping only the
    /// passages in <see cref="SelectedLanguage"/> — or all of them when there is no filter to
    /// apply, or when the selection matches no live passage, so the picker never
    /// ends up empty while passages exist.
    /// </summary>
    private void ApplyLanguageFilter()
    {
        Passages.Clear();
        var code = SelectedLanguage?.Code;
        // Codes are normalised exactly as in UpdateLanguageOptions so they compare equal. Books
        // with a blank code join no option and appear only when the filter is hidden or as the
        // empty-result fallback.
        var filtered = ShowLanguageFilter && code is not null
            ? _allPassages.Where(p => (p.Book.Language ?? "").Trim().ToLowerInvariant() == code).ToList()
            : _allPassages.ToList();
        // A filter that matches nothing falls back to every passage, so the picker is never empty
        // while passages exist.
        if (filtered.Count == 0)
            filtered = _allPassages.ToList();
        foreach (var passage in filtered)
            Passages.Add(passage);
    }

    /// <summary>
    /// Stops any in-progress passage playback cleanly — cancels the speech download
    /// and stops the platform TTS. Called whenever the page leaves the foreground mid-play,
    /// so a player never keeps talking after leaving the page. Also called before a new
    /// passage is spoken.
    /// </summary>
    public void StopSpeaking()
    {
        // Cancel before Dispose so a running download observes cancellation. Nulling the field
        // makes a repeated call harmless, and the speaker is stopped even when no source exists.
        _speechCts?.Cancel();
        _speechCts?.Dispose();
        _speechCts = null;
        _speaker.Stop();
        IsSpeaking = false;
    }

    /// <summary>
    /// Whether the current passage has any text to speak from at all.
    /// </summary>
    public bool SpeaksQuestion => !string.IsNullOrWhiteSpace(SelectedPassage?.Text);
    
    public bool ShowsQuestion => _auth.CurrentUser is not null;

    /// <summary>
    /// Stops playback and resets the play count for another go.
    /// </summary>
    [RelayCommand]
    public void Again()
    {
        StopSpeaking();
        PlaysUsed = 0;
        IsResult = false;
        IsSetup = true;
    }

    partial void OnSelectedLanguageChanged(LanguageFilterOption? value)
    {
        if (!_rebuildingLanguageOptions)
            ApplyLanguageFilter();
    }

    partial void OnIsBusyChanged(bool value)
    {
        // StartCommand's CanExecute and the Start button's binding read IsBusy through CanStart, so both
        // are refreshed here.
        StartCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanStart));
    }

    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    partial void OnSelectedPassageChanged(PassageOption? value)
    {
        // Switching passage stops audio from the previous one and re-checks the voice for its
        // language.
        StopSpeaking();
        _resolvedVoiceId = null;
        // Not awaited; the check catches and logs its own failures.
        _ = CheckVoiceAvailabilityAsync();
    }

    partial void OnPlaysUsedChanged(int value)
    {
        OnPropertyChanged(nameof(PlaysLabel));
        OnPropertyChanged(nameof(ReplayLabel));
    }

    partial void OnSelectedVoiceChanged(VoiceOption? value)
    {
        if (value is not null) _resolvedVoiceId = value.Id;
    }

    /// <summary>Each passage becomes its book's whole text; the passages are read again.</summary>
    [RelayCommand]
    private Task ShowAllAsync()
    {
        WholeBook = true;
        return LoadAsync();
    }

    /// <summary>Each passage is its book's first page again; the passages are read again.</summary>
    [RelayCommand]
    private Task ShowChapterAsync()
    {
        WholeBook = false;
        return LoadAsync();
    }

    /// <summary>Plays the passage again, in the voice and at the speed now selected.</summary>
    [RelayCommand]
    private Task ReplayAsync() => SpeakAsync(SelectedPassage?.Text);
        
    /// <summary>
    /// One entry per book, with the book's first available page as the passage to hear
    /// (see <see cref="PassageOption.PageNumber"/>). Ordered by title for a stable picker.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        _allPassages.Clear();
        Passages.Clear();
        ErrorMessage = null;
        IsBusy = true;
        StatusMessage = "Loading passages…";
        try
        {
            // Passages come from the books being learned; each book contributes its first
            // available page's text as the passage to hear.
            var source = await _books.GetForCurrentUserAsync();
            // Title order ignores case under the current culture, giving the picker a stable
            // order.
            var books = source
                .OrderBy(b => b.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var book in books)
            {
                var bookPages = await _pages.GetForBookAsync(book.Id);
                var first = bookPages.OrderBy(p => p.PageNumber).FirstOrDefault();
                // Only the lowest-numbered page is considered; if it is blank the whole book is
                // skipped rather than falling back to a later page.
                if (first is null || string.IsNullOrWhiteSpace(first.ReferenceText)) continue;
                _allPassages.Add(new PassageOption(book, WholeBook ? WholeText(bookPages) : first.ReferenceText.Trim(), first.PageNumber));
            }

            Passages.Clear();
            foreach (var passage in _allPassages)
                Passages.Add(passage);

            UpdateLanguageOptions();
            // Picks the longest passage among the filtered ones, e.g. texts of 120, 900 and 900
            // characters give the first 900 one in title order, since OrderByDescending keeps ties
            // stable. Setting it also stops any playback.
            SelectedPassage = Passages.OrderByDescending(p => (p.Text ?? "").Length).FirstOrDefault();
            StatusMessage = _allPassages.Count == 0
                ? "No passages yet — import books in Read mode."
                : null;

            // Runs after the selection is made because the check reads SelectedPassage's language.
            await CheckVoiceAvailabilityAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = null;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // CanStart guarantees a selection but not that its text is non-blank, hence the second
        // check.
        if (SelectedPassage is null || string.IsNullOrWhiteSpace(SelectedPassage.Text)) return;
        var passage = SelectedPassage.Text.Trim();

        StopSpeaking();
        ErrorMessage = null;
        PlaysUsed = 0;
        IsBusy = true;
        IsSetup = false;
        StatusMessage = "Preparing your listening session…";

        try
        {
            Questions.Clear();

            var items = await _comprehension.GenerateAsync(
                passage,
                SelectedPassage.Book.Language,
                _language?.EffectiveTag ?? "en",
                _rung.Grade,
                SelectedPassage.Book.Title,
                ListeningRung.QuestionCount);
            _items = items;
            for (var i = 0; i < items.Count; i++)
                Questions.Add(new ListeningQuestionVm(i + 1, items[i]));

            IsListening = true;
            StatusMessage = "Press Listen to hear the passage.";

            // Awaited on purpose: _startedAt and the session row wait until the first play ends,
            // so the row records PlaysUsed as 1 after a successful play, or 0 when nothing played.
            await SpeakAsync(passage);

            _startedAt = DateTimeOffset.UtcNow;
            // Not awaited, so IsBusy clears without waiting on the write. Failures are only logged
            // inside and never reach ErrorMessage.
            _ = StartListeningSessionRowAsync(SelectedPassage.Book);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = null;
            // Any failure returns the learner to the picker.
            IsSetup = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task StartListeningSessionRowAsync(Core.CloudBackend.Models.Book book)
    {
        try
        {
            // Listening is its own skill, separate from reading; the book's language and title
            // carry over unchanged. Each row starts unscored.
            if (_auth.CurrentUser is not { } user) return;
            await (_sessionSaved = _listening.SaveAsync(_session = new ListeningSession
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                FamilyId = user.FamilyId,
                BookId = book.Id,
                BookTitleSnapshot = book.Title,
                PageNumber = SelectedPassage?.PageNumber,
                Language = book.Language,
                PassageText = SelectedPassage?.Text ?? "",
                ReadingGrade = _rung.Grade,
                VoiceKind = _voiceSource == ListeningVoiceSource.CloudQuality ? "cloud" : "device",
                VoiceId = _resolvedVoiceId,
                PlaysUsed = PlaysUsed,
                StartedAt = _startedAt,
                Items = _items,
            }));
        }
        catch (Exception ex)
        {
            // Swallowed so a failed write never interrupts the listening session already under
            // way.
            _logger.LogWarning(ex, "Failed to record listening session");
        }
    }

    /// <summary>
    /// Checks the chosen answers, saves them with the session's score and shows the verdict.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        StopSpeaking();
        var items = _items.Select((item, i) => item with
        {
            SelectedIndex = Questions[i].IsAnswered ? Questions[i].SelectedIndex : null,
        }).ToList();
        var score = ComprehensionScorer.Score(items);
        ResultSummary = $"{score.Correct} of {score.Total} right ({score.ScorePct:0}%)";
        StatusMessage = null;
        PassageText = SelectedPassage?.Text;
        IsListening = false;
        IsResult = true;
        if (_session is null) return;
        try
        {
            // The row Start saved goes in first, so this save updates it rather than racing it.
            if (_sessionSaved is not null) await Task.WhenAny(_sessionSaved);
            _session = _session with { Items = items, PlaysUsed = PlaysUsed, Scored = true, CompletedAt = DateTimeOffset.UtcNow };
            await _listening.SaveAsync(_session);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save the listening answers");
            ErrorMessage = "Your answers could not be saved.";
        }
    }

    private async Task CheckVoiceAvailabilityAsync()
    {
        // Without a TTS service Start is not blocked, but SpeakAsync returns early, so nothing
        // plays.
        if (_tts is null || SelectedPassage is null)
        {
            NoVoiceForLanguage = false;
            return;
        }

        try
        {
            var voices = await _tts.GetVoicesAsync();
            var language = SelectedPassage.Book.Language;
            if (voices.Any(v => VoiceMatchesLanguage(v.Language, language)))
            {
                _voiceSource = ListeningVoiceSource.OnDevice;
                var voice = Voice.Select(voices, language, SelectedVoice?.Id, _voiceSource == ListeningVoiceSource.CloudQuality);
                ShowVoices(voices, language, voice?.Id);
                _resolvedVoiceId = voice?.Id;
                NoVoiceForLanguage = false;
                return;
            }

            // No installed voice for this language — before concluding it can't be heard, check
            // whether the server can synthesize this language on demand.
            var synthesizable = await TtsVoicesCatalog.EnsureVoicesAsync(_tts);
            var cloudPick = Voice.Select(synthesizable, language, SelectedVoice?.Id);
            _voiceSource = ListeningVoiceSource.CloudQuality;
            _resolvedVoiceId = cloudPick?.Id;
            ShowVoices(synthesizable, language, cloudPick?.Id);
            // This is the only path that sets NoVoiceForLanguage true, which disables Start
            // through CanStart.
            NoVoiceForLanguage = cloudPick is null;
        }
        catch (Exception ex)
        {
            // A failed lookup counts as a voice being available, so a lookup error never blocks
            // Start; the voice stays unresolved.
            _logger.LogWarning(ex, "Failed to check TTS voices");
            NoVoiceForLanguage = false;
            _voiceSource = ListeningVoiceSource.OnDevice;
            _resolvedVoiceId = null;
        }
    }

    /// <summary>Fills the Voice box with the voices for <paramref name="language"/> and selects <paramref name="voiceId"/>.</summary>
    private void ShowVoices(IReadOnlyList<Services.TtsVoice> voices, string language, string? voiceId)
    {
        Voices.Clear();
        foreach (var v in voices.Where(v => VoiceMatchesLanguage(v.Language, language)))
            Voices.Add(new VoiceOption(v.Id, v.DisplayName));
        SelectedVoice = Voices.FirstOrDefault(v => v.Id == voiceId);
    }

    /// <summary>A book's page texts in page order, as one passage.</summary>
    private static string WholeText(IEnumerable<Core.CloudBackend.Models.Page> pages) =>
        string.Join("\n\n", pages.OrderBy(p => p.PageNumber)
            .Where(p => !string.IsNullOrWhiteSpace(p.ReferenceText)).Select(p => p.ReferenceText!.Trim()));

    private static bool VoiceMatchesLanguage(string voiceLanguage, string languageCode)
    {
        // A null voice language becomes empty and then only matches a book with no language code.
        var vl = (voiceLanguage ?? "").ToLowerInvariant();
        var lang = (languageCode ?? "").ToLowerInvariant();
        // A book with no language code matches every voice, so it is never reported as unplayable.
        if (string.IsNullOrWhiteSpace(lang)) return true;

        // Compare the full tag (e.g. "en-US") and tolerate either casing, so a voice the
        // synthesizer happens to report as "en-us" matches a learner book whose
        // LanguageCode is "en-US".
        if (vl == lang) return true;

        // Fall back to a prefix compare on the primary subtag only, with a matching
        // separator boundary — so "es" still matches a voice reporting "es-mx" (same language,
        // different region), but not a tag that merely starts with the same letters.
        return vl.StartsWith(lang + "-", StringComparison.Ordinal);
    }

    /// <summary>The plain language name for a BCP-47 code — only the primary subtag before
    /// the first "-" is consulted (e.g. "pt-BR" → Portuguese); falls back to the raw code for
    /// anything this list doesn't know about.</summary>
    private static string DisplayNameFor(string code)
    {
        // A leading dash (index 0) leaves the whole code as the primary subtag. Codes arrive
        // lowercased from UpdateLanguageOptions, so the lowercase cases below match; e.g. "zh-tw"
        // has no case and shows as "zh-tw".
        var dash = code.IndexOf('-');
        var primary = dash > 0 ? code[..dash] : code;
        return primary switch
        {
            "es" => "Spanish",
            "pt" => "Portuguese",
            "en" => "English",
            _ => code
        };
    }

    /// <summary>
    /// Questions pass their index, so speaking a question never counts as a passage play.
    /// </summary>
    [RelayCommand]
    private Task SpeakQuestionAsync(ListeningQuestionVm? question)
        => question is null ? Task.CompletedTask : SpeakAsync(question.Text, question.Index);

    private async Task SpeakAsync(string? text, int? questionIndex = null)
    {
        // With no TTS service or no text, nothing plays and the count is left untouched.
        if (_tts is null || string.IsNullOrWhiteSpace(text)) return;
        StopSpeaking();

        // The passage is counted once per play.
        if (questionIndex is null)
        {
            PlaysUsed++;
            OnPropertyChanged(nameof(PlaysLabel));
            AgainCommand.NotifyCanExecuteChanged();
        }

        // A fresh source per call; storing it makes this call the current playback.
        var cts = new CancellationTokenSource();
        _speechCts = cts;
        IsSpeaking = true;
        try
        {
            // Pacing at the selected speed (the learner's own read-aloud rate unless changed) —
            // read once per play, so the cloud synth's speed matches.
            var rate = SelectedSpeed?.Rate ?? _readAloud?.SpeedRate ?? 1.0;
            var options = new ListeningPlaybackOptions(rate, ListeningReplyPause.WordGapReading());
            // The entitlement tier is resolved per play, so the voice model follows the current
            // tier.
            var effective = await _auth.ResolveEntitlementTierAsync();
            var model = ListeningDegradation.VoiceModelFor(effective, _voiceSource);
            var played = await PlaybackRunner.RunAsync(
                _voiceSource, _resolvedVoiceId, text, null, options, _speaker, cts.Token, _tts!, _cloudTts, model);
            if (!played)
                PlaysUsed = 0;
        }
        catch (OperationCanceledException) { /* learner moved on / re-played */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Device speech failed");
            // The learner sees a generic message; the details go to the log.
            ErrorMessage = "Could not play audio on this device.";
        }
        finally
        {
            // A newer SpeakAsync has already cancelled and disposed this source in StopSpeaking
            // and stored its own, so only the call whose source is still current clears IsSpeaking
            // and the field; otherwise this older call would silence the newer playback's state.
            if (ReferenceEquals(_speechCts, cts))
            {
                IsSpeaking = false;
                _speechCts?.Dispose();
                _speechCts = null;
            }
        }
    }

    /// <summary>Called each time the page comes into view; stops stale playback and reloads the passages.</summary>
    public async Task OnLoaded()
    {
        StopSpeaking();
        // Cleared so LoadAsync's voice check resolves it afresh for the new selection.
        _resolvedVoiceId = null;
        // ShowsQuestion has no backing field, so its change is raised by hand when the current
        // user may differ.
        OnPropertyChanged(nameof(ShowsQuestion));
        await LoadAsync();
    }

    public Task OnUnloaded()
    {
        StopSpeaking();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Books finished updating since the picker was built — stop playback and re-check the
    /// voice for the current passage.
    /// </summary>
    public void OnBookCoversUpdated()
    {
        StopSpeaking();
        _resolvedVoiceId = null;
        // Not awaited; the check catches and logs its own failures.
        _ = CheckVoiceAvailabilityAsync();
    }

    /// <summary>One entry in the passage picker, keyed by book — <see cref="Text"/> is the
    /// book's first page, heard as the listening passage; <see cref="PageNumber"/> is kept
    /// for display only.</summary>
    public sealed record PassageOption(Core.CloudBackend.Models.Book Book, string Text, int? PageNumber)
    {
        /// <summary>Picklist label — just the book title.</summary>
        public string Label => ListeningBookTitle.FromBook(Book.Title, "Untitled");
    }

    /// <summary>One entry in the Voice box.</summary>
    public sealed partial record VoiceOption(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>One entry in the Speed box: the rate the passage is spoken at.</summary>
    public sealed record SpeedOption(double Rate, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>One entry in the language filter, keyed by the book's BCP-47 language
    /// code. <see cref="Name"/> is the display name shown in the dropdown.</summary>
    public sealed record LanguageFilterOption(string Code, string Name);
}
