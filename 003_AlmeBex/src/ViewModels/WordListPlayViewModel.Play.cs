using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Velbelor.Telemetry;
using AlmeBex.Core.Audio;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Reading;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.Games;
using AlmeBex.Core.Models;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Recall;
using AlmeBex.Core.Services;
using AlmeBex.Core.Text;
using AlmeBex.Services;
using AlmeBex.Services.Voice;

namespace AlmeBex.ViewModels;

/// <summary>The player's constructor, list loading and the activities' flow.</summary>
public partial class WordListPlayViewModel
{
    public WordListPlayViewModel(
        IBookRepository books,
        IPageRepository pages,
        IAuthService auth,
        IUserRepository users,
        IAudioService audio,
        IAsrService asr,
        IVelbelorTelemetry telemetry,
        ILogger<WordListPlayViewModel> logger,
        ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null,
        IPinyinService? pinyin = null,
        IAudioDecoder? decoder = null,
        IGameResultRepository? gameResults = null,
        IReadingActivityService? activity = null,
        IGameAudioService? gameAudio = null,
        IFlashcardSessionRepository? flashcardSessions = null,
        ISessionRepository? sessions = null,
        IRecordingUploadPreparer? uploadPreparer = null,
        IReadAloudSpeaker? speaker = null,
        IWordListTestRepository? wordListTests = null,
        IPinyinVisibilitySettings? pinyinSettings = null,
        IPinyinMasteryService? mastery = null,
        ICharacterCompositionService? composition = null,
        IViewSelectionMemory? selectionMemory = null,
        ISkippedWordRepository? skipped = null,
        IAppReviewPrompts? review = null,
        IListenPermissionGate? listenGate = null,
        IRecallCheckRepository? recallChecks = null)
    {
        _books = books;
        _pages = pages;
        _auth = auth;
        _users = users;
        _audio = audio;
        _asr = asr;
        _telemetry = telemetry;
        _logger = logger;
        _sessions = sessions!;
        _uploadPreparer = uploadPreparer!;
        _tts = tts ?? new NoOpTextToSpeechService();
        _readAloud = readAloud ?? new NoOpReadAloudSettings();
        _pinyin = pinyin!;
        _decoder = decoder!;
        _gameResults = gameResults!;
        _activity = activity!;
        _gameAudio = gameAudio!;
        _flashcardSessions = flashcardSessions!;
        _speaker = speaker!;
        _wordListTests = wordListTests!;
        _pinyinSettings = pinyinSettings!;
        _mastery = mastery!;
        _composition = composition!;
        _selectionMemory = selectionMemory!;
        _skipped = skipped!;
        _review = review!;
        _listenGate = listenGate!;
        _recallChecks = recallChecks!;
        _ui = DispatcherQueue.GetForCurrentThread();
        _tapToHear = new TapToHearSpeaker(_tts, _readAloud, logger);
        // With no repository nothing is attached, and the board simply gets no change updates.
        if (gameResults is not null)
            gameResults.Changed += (_, _) => RunOnUi(() => _ = LoadLeaderboardAsync());
        foreach (var (m, name) in new[] { (PinyinVisibility.Always, "Pinyin always"), (PinyinVisibility.FadeMastered, "Fade known words"), (PinyinVisibility.Hidden, "Pinyin hidden") })
            PinyinModeOptions.Add(new PinyinModeOption(m, name));
        SelectedPinyinMode = PinyinModeOptions.FirstOrDefault(o => o.Mode == (_pinyinSettings?.Mode ?? PinyinVisibility.Always));
    }

    void RunOnUi(Action action)
    {
        if (_ui is null || _ui.HasThreadAccess)
            action();
        else
            _ui.TryEnqueue(() => action());
    }

    // --- Derived flags named by the observable fields -------------------

    public bool IsGameNotStarted => GameState == CardGameState.NotStarted;
    public bool IsGamePreparing => GameState == CardGameState.Preparing;
    public bool IsAwaitingPick => GameState == CardGameState.Reading && _activeSlot < 0;
    public bool IsListening => GameState == CardGameState.Reading && _activeSlot >= 0;
    public bool IsScoring => GameState == CardGameState.Scoring;
    public bool IsScoringBusy => GameState == CardGameState.Scoring && !ShowReaction;
    public bool IsGameComplete => GameState == CardGameState.Complete;
    public bool IsGameInProgress => GameState is CardGameState.Preparing or CardGameState.Reading or CardGameState.Scoring;
    public string SecondsPerCardText => $"{SecondsPerCard} s per card";
    public string GameProgressText => $"{GameScore} / {GameMaxScore} points · {CardsPlayed} played";
    public bool CanStartGame => HasPlayableDeck && !IsGameInProgress;

    public bool IsFlashCards => Mode == WordListMode.FlashCards;
    public bool IsCardGame => Mode == WordListMode.CardGame;
    public bool IsTest => Mode == WordListMode.Test;
    public bool IsRecall => Mode == WordListMode.Recall;
    public bool IsLeaderboard => Mode == WordListMode.Leaderboard;
    public bool IsHub => Mode == WordListMode.None;
    public bool ShowHubWords => IsHub && HasPlayableDeck;
    public bool ShowItemTranslation => IsFlashCards && ShowEnglish;

    public bool HasSelection => SelectedBook is not null;
    public bool HasCards => CardCount > 0;
    public bool HasPlayableDeck => PlayableCards.Count > 0;
    public bool HasLists => !HasNoLists;
    public bool IsNotBusy => !IsBusy;
    public bool AreActivitiesEnabled => HasSelection;
    public bool ShowWriteActivity => AreActivitiesEnabled && HasCards;
    public bool ShowNoCardsHint => HasSelection && !IsBusy && CardCount == 0;
    public bool ShowAllSkippedHint => HasSelection && !IsBusy && CardCount > 0 && !HasPlayableDeck;
    public bool ShowSkipManagement => HasSelection && (HasSkippedWords || HasSkipProposals);
    public bool ShowSectionPicker => ListHasSections;
    public string SkippedWordsHeader => $"Skipped words ({SkippedWordItems.Count})";
    public string SkipProposalsHeader => $"Skip requests ({SkipProposalItems.Count})";

    ListCard? CurrentCard => FlashIndex >= 0 && FlashIndex < _flashCards.Count ? _flashCards[FlashIndex] : null;
    public string CurrentCardText => CurrentCard?.Text ?? "";
    public string CurrentCardPinyin => CurrentCard?.Pinyin ?? "";
    public string CurrentCardEnglish => CurrentCard?.English ?? "";
    public bool HasCurrentEnglish => ShowEnglish && !string.IsNullOrWhiteSpace(CurrentCard?.English);
    public bool HasCurrentPinyin => !string.IsNullOrWhiteSpace(CurrentCard?.Pinyin)
        && (SelectedPinyinMode?.Mode == PinyinVisibility.Always
            || CurrentCard is { } c && (_pinyinRevealed.Contains(c.Text)
                || SelectedPinyinMode?.Mode == PinyinVisibility.FadeMastered && !_pinyinMastered.Contains(c.Text)));
    public bool ShowRevealPinyin => !string.IsNullOrWhiteSpace(CurrentCard?.Pinyin) && !HasCurrentPinyin;
    public string FlashPositionText => _flashCards.Count == 0 ? "" : $"{FlashIndex + 1} / {_flashCards.Count}";
    public bool CurrentCardSkipPending => CurrentCard is { } c && _skippedKeys.Contains(c.Text);
    public bool ShowSkipWordAsk => CurrentCard is not null && !CurrentCardSkipPending && _skipped is not null;
    public string RepeatCardCountText => RepeatCardCount <= 0 ? "All cards" : $"{RepeatCardCount:0} cards";
    public string GapSecondsText => $"{GapSeconds:0.#} s";
    public bool IsNotPlayingAll => !IsPlayingAll;
    public bool ShowListeningTransport => ListenToMe;
    public bool ShowFlashPause => IsPlayingAll && !ListenToMe;
    public bool HasLeaderboardRows => LeaderboardRows.Count > 0;
    public bool HasRecallPromptPinyin => RecallPromptPinyin.Length > 0;
    public bool RecallCanAnswer => _recallRun is { IsComplete: false } && !RecallAnswerRevealed && !RecallIsComplete;
    public bool RecallAllCorrect => RecallIsComplete && !RecallHasNothingToAsk && RecallMissed.Count == 0;
    public bool HasRecallSkippedNote => RecallSkippedNote.Length > 0;

    /// <summary>The cards of the chosen section (all of them for the whole list), less the skipped ones.</summary>
    IReadOnlyList<ListCard> PlayableCards =>
        [.. (SelectedSection?.Cards ?? _cards).Where(c => !_skippedKeys.Contains(c.Text))];

    string Language => SelectedBook?.Language is { Length: > 0 } l ? l : "zh";

    // --- Lists ----------------------------------------------------------

    /// <summary>Loads the signed-in user's word lists and opens the first (or the remembered) one.</summary>
    public async Task LoadAsync(Guid? bookId = null)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var all = await _books.GetForCurrentUserAsync();
            ListBooks = [.. all.Where(b => b.ContentType is BookContentType.List or BookContentType.SpellingList)];
            HasNoLists = ListBooks.Count == 0;
            SelectedBook = ListBooks.FirstOrDefault(b => b.Id == bookId) ?? ListBooks.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Word lists failed to load");
            ErrorMessage = "The word lists could not be loaded.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedBookChanged(Book? value) => _ = OpenListAsync(value);

    async Task OpenListAsync(Book? book)
    {
        StopAll();
        _cards.Clear();
        _sections.Clear();
        SectionOptions.Clear();
        if (book is null)
        {
            CardCount = 0;
            return;
        }
        IsBusy = true;
        try
        {
            var pages = await _pages.GetForBookAsync(book.Id);
            var text = string.Join("\n", pages.OrderBy(p => p.PageNumber).Select(p => p.ReferenceText));
            _sections.AddRange(ListText.Parse(text));
            _cards.AddRange(_sections.SelectMany(s => s.Cards));
            _pinyinMastered = _mastery?.MasteredWordSet ?? _pinyinMastered;
            if (_skipped is not null && _auth.CurrentUserId is { } reader)
            {
                _allSkippedEntries = await _skipped.GetSkippedAsync(reader, book.Id);
                _skippedKeys = _allSkippedEntries.Select(e => e.WordText).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            _rebuildingSections = true;
            SectionOptions.Add(new SectionOption { Name = "Whole list", Cards = [.. _cards] });
            foreach (var s in _sections.Where(s => s.Cards.Count > 0))
                SectionOptions.Add(new SectionOption { Name = s.DisplayTitle.Length > 0 ? s.DisplayTitle : $"Section {s.Index + 1}", Cards = s.Cards, SectionIndex = s.Index });
            ListHasSections = SectionOptions.Count > 2;
            _rebuildingSections = false;
            SelectedSection = SectionOptions[0];
            CardCount = _cards.Count;
            HasSkippedWords = _allSkippedEntries.Count > 0;
            SkippedWordItems.Clear();
            foreach (var e in _allSkippedEntries)
                SkippedWordItems.Add(new SkippedWordItem(e.WordText, UnskipAsync));
            RebuildDeck();
            await LoadLeaderboardAsync();
            await LoadTestTrendAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Word list {BookId} failed to open", book.Id);
            ErrorMessage = "The word list could not be opened.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    async Task UnskipAsync(SkippedWordItem item)
    {
        if (_skipped is null || SelectedBook is not { } book || _auth.CurrentUserId is not { } reader)
            return;
        await _skipped.UnskipAsync(reader, book.Id, item.WordText);
        await OpenListAsync(book);
    }

    partial void OnSelectedSectionChanged(SectionOption value)
    {
        if (_rebuildingSections || value is null)
            return;
        RebuildDeck();
        OnPropertyChanged(nameof(HasPlayableDeck));
        OnPropertyChanged(nameof(CanStartGame));
        OnPropertyChanged(nameof(ShowHubWords));
    }

    void RebuildDeck()
    {
        _flashCards.Clear();
        _flashCards.AddRange(PlayableCards);
        SpellingHubWords.Clear();
        foreach (var c in _flashCards)
            SpellingHubWords.Add(new SpellingHubWord(c.Text, c.Pinyin, !string.IsNullOrWhiteSpace(c.Pinyin), c.English, !string.IsNullOrWhiteSpace(c.English)));
        FlashIndex = 0;
        OnPropertyChanged(nameof(FlashPositionText));
        OnPropertyChanged(nameof(CurrentCardText));
    }

    partial void OnSelectedPinyinModeChanged(PinyinModeOption? value)
    {
        if (!_seedingPinyinMode && value is not null)
            _mastery?.SyncFadeFrom(value.Mode);
    }

    // --- Mode chooser ---------------------------------------------------

    [RelayCommand] void ShowFlashCards() => ChooseMode(WordListMode.FlashCards);
    [RelayCommand] void ShowCardGame() => ChooseMode(WordListMode.CardGame);
    [RelayCommand] void ShowTest() => ChooseMode(WordListMode.Test);
    [RelayCommand] void ShowRecall() => ChooseMode(WordListMode.Recall);
    [RelayCommand] void ShowLeaderboard() => ChooseMode(WordListMode.Leaderboard);
    [RelayCommand] void ShowHub() => ChooseMode(WordListMode.None);

    void ChooseMode(WordListMode mode)
    {
        StopAll();
        if (Mode == WordListMode.FlashCards && mode != WordListMode.FlashCards)
            _ = SaveFlashSessionAsync(completed: false);
        Mode = mode;
        if (mode == WordListMode.FlashCards)
            OpenFlashCards();
        else if (mode == WordListMode.Leaderboard)
            _ = LoadLeaderboardAsync();
    }

    /// <summary>Stops whatever is playing, listening or recording (leaving the page does this too).</summary>
    public void StopAll()
    {
        _playAllCts?.Cancel();
        _speakCts?.Cancel();
        _cardCts?.Cancel();
        _cardWindowCts?.Cancel();
        _tts.Stop();
        _tapToHear.Stop();
        IsPlayingAll = false;
        IsFlashPaused = false;
        if (IsTestRunning)
            CancelTest();
        if (IsGameInProgress)
            GameState = CardGameState.NotStarted;
    }

    async Task SpeakAsync(string text, CancellationToken ct = default)
    {
        if (!_tts.IsSupported || string.IsNullOrWhiteSpace(text))
            return;
        if (!_voicesLoaded)
        {
            _voicesLoaded = true;
            var voices = await _tts.GetVoicesAsync(ct);
            _resolvedVoiceId = voices.FirstOrDefault(v => v.Language.StartsWith(Language, StringComparison.OrdinalIgnoreCase))?.Id
                ?? voices.FirstOrDefault()?.Id;
        }
        await _tts.SpeakAsync(text, _resolvedVoiceId ?? "", _readAloud.SpeedRate > 0 ? _readAloud.SpeedRate : 1.0, ct);
    }

    // --- Flash cards ----------------------------------------------------

    void OpenFlashCards()
    {
        RebuildDeck();
        _flashViewOpen = true;
        if (SelectedBook is { } book)
            _flashCapture.Open(book.Id, SelectedSection?.SectionIndex, _flashCards.Count, DateTimeOffset.Now);
        _flashTask.Open(DateTimeOffset.Now);
        NoteFlash();
    }

    void NoteFlash() => _flashCapture.NoteInteraction(DateTimeOffset.Now, CurrentCard?.LineNumber);

    bool CanStepFlash() => _flashCards.Count > 0;

    [RelayCommand(CanExecute = nameof(CanStepFlash))]
    void NextFlashCard()
    {
        FlashIndex = FlashIndex + 1 < _flashCards.Count ? FlashIndex + 1 : Loop ? 0 : FlashIndex;
        ShowEnglish = false;
        NoteFlash();
    }

    [RelayCommand(CanExecute = nameof(CanStepFlash))]
    void PreviousFlashCard()
    {
        FlashIndex = FlashIndex > 0 ? FlashIndex - 1 : Loop ? _flashCards.Count - 1 : 0;
        ShowEnglish = false;
        NoteFlash();
    }

    bool HasDeck() => CardCount > 0;

    [RelayCommand(CanExecute = nameof(HasDeck))]
    void ToggleReveal()
    {
        ShowEnglish = !ShowEnglish;
        NoteFlash();
    }

    /// <summary>Flips the card (the page's tap on the word).</summary>
    [RelayCommand]
    void FlashCardTapped(object? _) => ToggleReveal();

    [RelayCommand]
    void RevealPinyin()
    {
        if (CurrentCard is { } c)
            _pinyinRevealed.Add(c.Text);
        OnPropertyChanged(nameof(HasCurrentPinyin));
        OnPropertyChanged(nameof(ShowRevealPinyin));
    }

    [RelayCommand(CanExecute = nameof(HasDeck))]
    void ShuffleFlashCards()
    {
        var rng = new Random();
        var shuffled = _flashCards.OrderBy(_ => rng.Next()).ToList();
        _flashCards.Clear();
        _flashCards.AddRange(shuffled);
        FlashIndex = 0;
        OnPropertyChanged(nameof(CurrentCardText));
        NoteFlash();
    }

    [RelayCommand(CanExecute = nameof(HasDeck))]
    async Task ListenFlashCard()
    {
        _speakCts?.Cancel();
        _speakCts = new CancellationTokenSource();
        NoteFlash();
        try { await SpeakAsync(CurrentCardText, _speakCts.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>Says one word (a card or its text) — the page's tap on a listed word.</summary>
    [RelayCommand]
    async Task ReplaySingleWord(object? word)
    {
        var text = word switch { ListCard c => c.Text, SpellingHubWord w => w.WordText, _ => word?.ToString() };
        _speakCts?.Cancel();
        _speakCts = new CancellationTokenSource();
        try { await SpeakAsync(text ?? "", _speakCts.Token); }
        catch (OperationCanceledException) { }
    }

    bool CanPlayFlash() => !IsPlayingAll || IsFlashPaused;
    bool CanPauseFlash() => IsPlayingAll && !IsFlashPaused && !ListenToMe;
    bool CanStopFlash() => IsPlayingAll;

    /// <summary>Plays the deck aloud card by card (English shown after each), with the gap between cards.</summary>
    [RelayCommand(CanExecute = nameof(CanPlayFlash))]
    async Task PlayFlash()
    {
        if (IsFlashPaused)
        {
            IsFlashPaused = false;
            return;
        }
        _playAllCts?.Cancel();
        var cts = _playAllCts = new CancellationTokenSource();
        IsPlayingAll = true;
        int total = RepeatCardCount > 0 ? (int)RepeatCardCount : _flashCards.Count;
        try
        {
            for (int played = 0; played < total && _flashCards.Count > 0; played++)
            {
                while (IsFlashPaused)
                    await Task.Delay(200, cts.Token);
                ShowEnglish = false;
                await SpeakAsync(CurrentCardText, cts.Token);
                if (EchoMode)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, GapSeconds)), cts.Token);
                ShowEnglish = true;
                NoteFlash();
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.5, GapSeconds)), cts.Token);
                if (FlashIndex + 1 >= _flashCards.Count && !Loop && played + 1 >= _flashCards.Count)
                    break;
                FlashIndex = (FlashIndex + 1) % _flashCards.Count;
            }
            _ = SaveFlashSessionAsync(completed: true);
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (_playAllCts == cts)
            {
                IsPlayingAll = false;
                IsFlashPaused = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanPauseFlash))]
    void PauseFlash()
    {
        IsFlashPaused = true;
        _tts.Stop();
    }

    [RelayCommand(CanExecute = nameof(CanStopFlash))]
    void StopFlash()
    {
        _playAllCts?.Cancel();
        _tts.Stop();
        IsPlayingAll = false;
        IsFlashPaused = false;
    }

    async Task SaveFlashSessionAsync(bool completed)
    {
        var spent = _flashTask.Close(DateTimeOffset.Now);
        if (!_flashViewOpen || _flashcardSessions is null || SelectedBook is not { } book)
            return;
        _flashViewOpen = false;
        try
        {
            await _flashcardSessions.RecordAsync(book.Id, _flashCards.Count, _flashCapture.CardsSeen, completed,
                spent is { } t ? (int)t.TotalMilliseconds : null, SelectedSection?.SectionIndex);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Flash-card session was not saved");
        }
    }

    // --- Listen to me: say the flash card and hear how it went ----------

    [RelayCommand]
    async Task SayFlashCard()
    {
        if (CurrentCard is not { } card)
            return;
        ListenToMe = true;
        IsCardListening = true;
        _lastSpokenIndex = FlashIndex;
        try
        {
            var path = await RecordTakeAsync(Math.Max(2, SecondsPerCard), null);
            IsCardListening = false;
            IsCheckingLastSpoken = true;
            var outcome = await ScoreSpokenAsync(card, path, CancellationToken.None);
            ShowLastSpoken(outcome);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Listen-to-me take failed");
            ErrorMessage = "The microphone could not record.";
        }
        finally
        {
            IsCardListening = false;
            IsCheckingLastSpoken = false;
            ListenToMe = false;
            CanTrySpokenAgain = true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTrySpokenAgain))]
    Task TrySpokenAgain() => SayFlashCardCommand.ExecuteAsync(null);

    void ShowLastSpoken(WordListItemOutcome outcome)
    {
        HasLastSpoken = true;
        LastSpokenWord = outcome.Text;
        LastSpokenHeard = outcome.Said;
        HasLastSpokenHeard = !string.Equals(outcome.Said.Trim(), outcome.Text.Trim(), StringComparison.OrdinalIgnoreCase);
        LastSpokenEmoji = outcome.Correct ? "🌟" : outcome.Points > 0 ? "👍" : "🔁";
    }

    /// <summary>Flips the colour of the last-spoken word (heard text or the word).</summary>
    [RelayCommand]
    void ToggleReplayColour() => HasLastSpokenHeard = !HasLastSpokenHeard && LastSpokenHeard.Length > 0;

    // --- Recording and scoring ------------------------------------------

    /// <summary>Records for <paramref name="seconds"/> (or until cancelled) and returns the file.</summary>
    async Task<string> RecordTakeAsync(int seconds, CancellationToken? stop)
    {
        await _captureGate.WaitAsync();
        try
        {
            await using var session = await _audio.StartRecordingAsync();
            _cardRecording = session;
            try
            {
                for (int left = seconds; left > 0; left--)
                {
                    SecondsRemaining = left;
                    if (stop is { IsCancellationRequested: true })
                        break;
                    try { await Task.Delay(1000, stop ?? CancellationToken.None); }
                    catch (OperationCanceledException) { break; }
                }
                SecondsRemaining = 0;
                return _cardRecordingPath = await session.StopAsync();
            }
            finally
            {
                _cardRecording = null;
            }
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>Transcribes a take and aligns it with the card's text: record → transcribe → align → score.</summary>
    async Task<WordListItemOutcome> ScoreSpokenAsync(ListCard card, string path, CancellationToken ct)
    {
        var transcript = await _asr.TranscribeAsync(path, Language, ct);
        var said = transcript.Text?.Trim() ?? "";
        var alignment = Align(card.Text, said);
        var reference = Units(card.Text);
        double pct = reference.Count == 0 ? 0 : 100.0 * alignment.Count(a => a.Kind == AlignmentType.Match) / reference.Count;
        var score = CardScorer.Score(pct);
        _testAlignments.AddRange(alignment);
        return new WordListItemOutcome
        {
            Text = card.Text,
            Pinyin = card.Pinyin ?? "",
            Said = said,
            AlignmentPct = pct,
            Points = score.Points,
            Correct = pct >= CardScorer.CloseThreshold,
            LineNumber = card.LineNumber,
        };
    }

    /// <summary>Characters for CJK text, lower-cased words otherwise; punctuation and spaces dropped.</summary>
    static List<string> Units(string text)
    {
        bool cjk = text.Any(ch => ch >= '\u3400' && ch <= '\u9fff');
        return cjk
            ? [.. text.Where(char.IsLetterOrDigit).Select(ch => ch.ToString())]
            : [.. text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string([.. w.Where(char.IsLetterOrDigit)])).Where(w => w.Length > 0)];
    }

    static IReadOnlyList<CharAlignment> Align(string expected, string said) => TextAligner.Align(Units(expected), Units(said));

    // --- Card game: pick a card, say it, get points ---------------------

    [RelayCommand]
    void StartGame()
    {
        if (!HasPlayableDeck)
            return;
        var rng = new Random();
        _engine = new CardGameEngine(PlayableCards.OrderBy(_ => rng.Next()));
        _engine.Deal();
        _gameOutcomes.Clear();
        _gameClock.Restart();
        GameState = CardGameState.Reading;
        _activeSlot = -1;
        SyncGameSlots();
    }

    void SyncGameSlots()
    {
        Slots.Clear();
        if (_engine is null)
            return;
        for (int i = 0; i < _engine.Slots.Count; i++)
            Slots.Add(new CardSlot(i, _engine.Slots[i]));
        GameScore = _engine.TotalScore;
        GameMaxScore = _engine.MaxScore;
        CardsPlayed = _engine.CardsPlayed;
    }

    /// <summary>The child picked a card: it listens for the word, scores it, and deals a new card.</summary>
    [RelayCommand]
    async Task CardSlotClick(object? slot)
    {
        if (_engine is null || _cardBusy || slot is not CardSlot { Card: { } card } picked)
            return;
        _cardBusy = true;
        _activeSlot = picked.Index;
        ActiveCardText = card.Text;
        ShowReaction = false;
        OnPropertyChanged(nameof(IsListening));
        OnPropertyChanged(nameof(IsAwaitingPick));
        _cardCts = new CancellationTokenSource();
        try
        {
            var path = await RecordTakeAsync(SecondsPerCard, _cardCts.Token);
            GameState = CardGameState.Scoring;
            var outcome = await ScoreSpokenAsync(card, path, _cardCts.Token);
            _gameOutcomes.Add(outcome);
            _engine.Play(picked.Index, CardScorer.Score(outcome.AlignmentPct));
            ReactionEmoji = outcome.Points >= 5 ? "🌟" : outcome.Points >= 3 ? "👍" : outcome.Points > 0 ? "🙂" : "🔁";
            ReactionText = outcome.Said.Length == 0 ? "Nothing heard" : $"Heard: {outcome.Said}";
            ShowReaction = true;
            SyncGameSlots();
            GameState = _engine.IsComplete ? CardGameState.Complete : CardGameState.Reading;
            if (_engine.IsComplete)
                await FinishGameAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Card game take failed");
            ErrorMessage = "The take could not be scored.";
            GameState = CardGameState.Reading;
        }
        finally
        {
            _cardBusy = false;
            _activeSlot = -1;
            OnPropertyChanged(nameof(IsListening));
            OnPropertyChanged(nameof(IsAwaitingPick));
        }
    }

    async Task FinishGameAsync()
    {
        _gameClock.Stop();
        if (_engine is null)
            return;
        FinalScoreText = $"{_engine.TotalScore} of {_engine.MaxScore} points ({_engine.AccuracyPct:0}%)";
        FinalMedalEmoji = Medal(_engine.AccuracyPct);
        if (_gameResults is null || SelectedBook is not { } book)
            return;
        try
        {
            await _gameResults.RecordAsync(book.Id, _engine.TotalScore, _engine.MaxScore, _engine.CardsPlayed,
                _engine.AccuracyPct, (int)_gameClock.ElapsedMilliseconds, SelectedSection?.SectionIndex,
                JsonSerializer.Serialize(new { items = _gameOutcomes }));
            await LoadLeaderboardAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Game result was not saved");
        }
    }

    static string Medal(double pct) => pct >= 90 ? "🥇" : pct >= 70 ? "🥈" : pct >= 40 ? "🥉" : "🎈";

    // --- Read-aloud test ------------------------------------------------

    [RelayCommand]
    void StartTest()
    {
        if (!IsTestPaused)
        {
            _testItems.Clear();
            _testItems.AddRange(PlayableCards);
            TestResultItems.Clear();
            _pendingResults.Clear();
            _testAlignments.Clear();
            _gameOutcomes.Clear();
            TestItemIndex = 0;
            _testStartedAt = DateTimeOffset.Now;
            _testClock.Restart();
        }
        else
            _testClock.Start();
        if (_testItems.Count == 0)
            return;
        _testCancelled = false;
        _testPauseRequested = false;
        IsTestPaused = false;
        TestNothingHeardText = "";
        TestState = WordListTestState.Reading;
        _testLoop = RunTestAsync();
    }

    async Task RunTestAsync()
    {
        while (TestItemIndex < _testItems.Count && !_testCancelled && !_testPauseRequested)
        {
            ShowCurrentTestItem();
            var card = _testItems[TestItemIndex];
            _testRecordCts = new CancellationTokenSource();
            IsTestRecording = true;
            try
            {
                var path = await RecordTakeAsync(SecondsPerCard, _testRecordCts.Token);
                if (_testPauseRequested)
                    break;
                EnqueueScoreItem(card, path, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Test take failed");
                EnqueueMissResult(card);
            }
            finally
            {
                IsTestRecording = false;
            }
            if (_testCancelled)
                break;
            TestItemIndex++;
        }
        if (_testPauseRequested || TestState == WordListTestState.NotStarted)
            return;
        TestState = WordListTestState.Scoring;
        UpdateCheckingText(_scoreChain.CompletedCount);
        while (_pendingResults.Count < Math.Min(_testItems.Count, TestItemIndex + (_testCancelled ? 1 : 0)) && TestState == WordListTestState.Scoring)
            await Task.Delay(200);
        if (TestState == WordListTestState.Scoring)
            await FinishTestAsync();
    }

    async Task ScoreTestItemAsync(ListCard card, string path, ScoreChainItem item)
    {
        WordListItemOutcome outcome;
        try
        {
            outcome = await ScoreSpokenAsync(card, path, item.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Test item was not scored");
            outcome = new WordListItemOutcome { Text = card.Text, LineNumber = card.LineNumber };
        }
        if (item.IsSuperseded)
            return;
        RunOnUi(() =>
        {
            var result = new TestItemResult { Label = card.Text, Score = outcome.AlignmentPct / 100.0 };
            _gameOutcomes.Add(outcome);
            _pendingResults.Add(result);
            TestResultItems.Add(result);
            UpdateCheckingText(_pendingResults.Count);
        });
    }

    async Task FinishTestAsync()
    {
        _testClock.Stop();
        int total = _pendingResults.Count;
        int correct = _gameOutcomes.Count(o => o.Correct);
        double accuracy = total == 0 ? 0 : _pendingResults.Average(r => r.Score) * 100;
        TestResultMark = $"{correct} / {total}";
        TestResultAccuracy = $"{accuracy:0}%";
        TestResultMedal = Medal(accuracy);
        TestNothingHeardText = total > 0 && _gameOutcomes.All(o => o.Said.Length == 0)
            ? "Nothing was heard. Check the microphone and try again." : "";
        TestState = WordListTestState.Complete;
        if (_wordListTests is null || SelectedBook is not { } book || total == 0)
            return;
        try
        {
            await _wordListTests.SaveAsync(book.Id, total, correct, accuracy, (int)_testClock.ElapsedMilliseconds,
                SelectedSection?.SectionIndex, null, JsonSerializer.Serialize(new { items = _gameOutcomes }), CancellationToken.None);
            await LoadTestTrendAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Test result was not saved");
        }
    }

    /// <summary>Stops the test and clears it (the page's cancel button).</summary>
    [RelayCommand]
    Task CancelCurrentTest()
    {
        CancelTest();
        return Task.CompletedTask;
    }

    async Task LoadTestTrendAsync()
    {
        TestTrend.Clear();
        if (_wordListTests is not null && SelectedBook is { } book)
        {
            var history = await _wordListTests.GetHistoryAsync(_auth.CurrentUserId, book.Id, CancellationToken.None);
            foreach (var t in history.OrderBy(t => t.TakenAt))
                TestTrend.Add(new TestTrendPoint(t.TakenAt, t.AccuracyPct));
        }
        HasTestTrend = TestTrend.Count > 0;
    }

    // --- Recall: choose the meaning of each word ------------------------

    [RelayCommand]
    void StartRecall()
    {
        var questions = RecallQuestionBuilder.Build(PlayableCards, new Random());
        _recallRun = new RecallRun(questions);
        _recallStartedAt = DateTimeOffset.Now;
        _recallSave = new RecallRunSavePolicy(Guid.NewGuid(), questions.Count);
        _recallLanguage = Language;
        RecallMissed.Clear();
        RecallIsComplete = false;
        RecallHasNothingToAsk = questions.Count == 0;
        RecallSkippedNote = PlayableCards.Count > questions.Count
            ? $"{PlayableCards.Count - questions.Count} words without a meaning were left out." : "";
        ShowRecallQuestion();
    }

    void ShowRecallQuestion()
    {
        RecallOptions.Clear();
        RecallAnswerRevealed = false;
        if (_recallRun is not { IsComplete: false } run)
        {
            FinishRecall();
            return;
        }
        RecallPrompt = run.Current.Prompt;
        RecallPromptPinyin = run.Current.PromptPinyin;
        RecallProgress = $"Question {run.Index + 1} of {run.Count}";
        foreach (var o in run.Current.Options)
            RecallOptions.Add(new RecallOptionVm(o.Text, o.IsCorrect));
        OnPropertyChanged(nameof(RecallCanAnswer));
    }

    [RelayCommand]
    void AnswerRecall(RecallOptionVm? chosen)
    {
        if (chosen is null || !RecallCanAnswer || _recallRun is null)
            return;
        var outcome = _recallRun.Answer(chosen.Text);
        foreach (var o in RecallOptions)
            o.Reveal(o == chosen);
        if (!outcome.IsCorrect)
            RecallMissed.Add(new RecallMissedVm(outcome.Prompt, outcome.CorrectAnswer, outcome.ChosenAnswer));
        RecallAnswerRevealed = true;
    }

    [RelayCommand]
    void NextRecallQuestion() => ShowRecallQuestion();

    void FinishRecall()
    {
        RecallIsComplete = true;
        RecallPrompt = "";
        RecallPromptPinyin = "";
        RecallProgress = "";
        if (_recallRun is not { } run)
            return;
        int right = run.Outcomes.Count(o => o.IsCorrect);
        RecallScoreLine = run.Count == 0 ? "" : $"You got {right} of {run.Count} right";
        _recallRun = null;
    }

    // --- Leaderboard ----------------------------------------------------

    async Task LoadLeaderboardAsync()
    {
        if (_gameResults is null || SelectedBook is not { } book)
            return;
        LeaderboardBusy = true;
        try
        {
            var results = await _gameResults.GetForBookAsync(book.Id, SelectedSection?.SectionIndex);
            var members = SelectedBook.FamilyId != Guid.Empty ? await _users.GetByFamilyIdAsync(SelectedBook.FamilyId, CancellationToken.None) : [];
            var me = _auth.CurrentUserId;
            LeaderboardRows.Clear();
            int rank = 0;
            foreach (var best in results.GroupBy(r => r.UserId).Select(g => g.OrderByDescending(r => r.AccuracyPct).First())
                         .OrderByDescending(r => r.AccuracyPct))
            {
                rank++;
                LeaderboardRows.Add(new LeaderboardRow
                {
                    Rank = rank,
                    MedalEmoji = rank switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => "" },
                    Name = members.FirstOrDefault(u => u.Id == best.UserId)?.DisplayName ?? "Player",
                    BestScore = best.Score,
                    ScoreText = $"{best.Score}/{best.MaxScore} ({best.AccuracyPct:0}%)",
                    IsYou = best.UserId == me,
                });
            }
            LeaderboardEmpty = LeaderboardRows.Count == 0;
            OnPropertyChanged(nameof(HasLeaderboardRows));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Leaderboard failed to load");
        }
        finally
        {
            LeaderboardBusy = false;
        }
    }

    // --- Page hooks -----------------------------------------------------

    /// <summary>True once the test has a result to show.</summary>
    public bool GameTestFinished => IsTestComplete;

    /// <summary>True while a game or test is running.</summary>
    public bool GameSessionStarted => IsGameInProgress || IsTestRunning;

    /// <summary>Stop after each word in the flash-card run (the run pauses after every card).</summary>
    [ObservableProperty]
    private bool stopAfterEachWord;

    /// <summary>Leaving the page: stops everything and saves the flash-card session.</summary>
    public async Task LeaveActiveSessionAsync()
    {
        StopAll();
        await SaveFlashSessionAsync(completed: false);
    }

    void StartSpellingPlay(bool hideCharacters)
    {
        if (SelectedBook is not { } book)
            return;
        WritePracticeRequested?.Invoke(this, new SpellingPlayRequest(
            hideCharacters ? AlmeBex.Core.Spelling.SpellingMode.Test : AlmeBex.Core.Spelling.SpellingMode.Write,
            book.Id, SelectedSection?.SectionIndex, Language));
    }
}

/// <summary>One table slot of the card game: its position and the card on it (null when empty).</summary>
public sealed record CardSlot(int Index, ListCard? Card)
{
    public string Text => Card?.Text ?? "";
    public bool IsEmpty => Card is null;
}

/// <summary>One answer button of a recall question.</summary>
public sealed partial class RecallOptionVm(string text, bool isCorrect) : ObservableObject
{
    public string Text { get; } = text;
    public bool IsCorrect { get; } = isCorrect;

    /// <summary>Set once the question is answered: the right answer shows green, a wrong pick red.</summary>
    [ObservableProperty] private string state = "";

    public void Reveal(bool chosen) => State = IsCorrect ? "correct" : chosen ? "wrong" : "";
}

/// <summary>One missed recall word for the review.</summary>
public sealed record RecallMissedVm(string Prompt, string CorrectAnswer, string ChosenAnswer);
