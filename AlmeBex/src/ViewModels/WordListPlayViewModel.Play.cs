using System.Collections.ObjectModel;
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
    void RunOnUi(Action action)
    {
        if (_ui is null || _ui.HasThreadAccess)
            action();
        else
            _ui.TryEnqueue(() => action());
    }

    // --- Joining the player's parts ----------------------------------------

    /// <summary>
    /// The constructor's second half: the services the player builds over its dependencies, the
    /// pinyin options and the change feeds.
    /// </summary>
    void JoinPlayer()
    {
        _tapToHear = new TapToHearSpeaker(_tts, _readAloud, _logger);
        _entering = new ModeEntering();
        _recallResults = new RecallResultStore(_gameResults);
        _spokenFeedback = new SpokenFeedbackQueue(ScoreSpokenCardAsync);
        foreach (var (m, name) in new[] { (PinyinVisibility.Always, "Pinyin always"), (PinyinVisibility.FadeMastered, "Fade known words"), (PinyinVisibility.Hidden, "Pinyin hidden") })
        {
            PinyinModeOptions.Add(new PinyinModeOption(m, name));
            PinyinModes.Add(new PinyinModeOption(m, name));
        }
        _seedingPinyinMode = true;
        SelectedPinyinMode = PinyinModeOptions.FirstOrDefault(o => o.Mode == (_pinyinSettings?.Mode ?? PinyinVisibility.Always));
        _seedingPinyinMode = false;
    }

    void OnGameResultsChanged(object? sender, RepositoryChangedEventArgs<GameResult> e) => RunOnUi(() => _ = LoadLeaderboardAsync());

    void OnSkippedWordsChanged(object? sender, EventArgs e)
    {
        if (SelectedBook is { } book)
            RunOnUi(() => _ = OpenListAsync(book));
    }

    /// <summary>Who may manage skipped words for everyone (the <c>AlmeBex__SkipAdminEmail</c> setting); nobody when unset.</summary>
    static readonly string? SkipAdminEmail = Environment.GetEnvironmentVariable("AlmeBex__SkipAdminEmail");

    public bool ShowSkipManagement => HasSelection && (HasSkippedWords || HasSkipProposals);
    public string SkippedWordsHeader => $"Skipped words ({SkippedWordItems.Count})";
    public string SkipProposalsHeader => $"Skip requests ({SkipProposalItems.Count})";

    ListCard? CurrentCard => FlashIndex >= 0 && FlashIndex < _flashCards.Count ? _flashCards[FlashIndex] : null;
    public string CurrentCardText => CurrentCard?.Text ?? "";
    public string CurrentCardPinyin => CurrentCard?.Pinyin ?? "";
    public string CurrentCardEnglish => CurrentCard?.English ?? "";
    public bool HasCurrentEnglish => ShowEnglish && !string.IsNullOrWhiteSpace(CurrentCard?.English);
    public string FlashPositionText => _flashCards.Count == 0 ? "" : $"{FlashIndex + 1} / {_flashCards.Count}";
    public bool CurrentCardSkipPending => CurrentCard is { } c && _skippedKeys.Contains(c.Text);
    public bool ShowSkipWordAsk => CurrentCard is not null && !CurrentCardSkipPending && _skipped is not null;
    public string RepeatCardCountText => RepeatCardCount <= 0 ? "All cards" : $"{RepeatCardCount:0} cards";
    public string GapSecondsText => $"{GapSeconds:0.#} s";
    public bool IsNotPlayingAll => !IsPlayingAll;
    public bool ShowFlashPause => IsPlayingAll && !ListenToMe;

    /// <summary>The cards in the chosen range of sections (all of them for 0..0), less the skipped ones.</summary>
    IReadOnlyList<ListCard> GamePlayableCards =>
        [.. _cards.Where(c => (CustomMin <= 0 || c.Index + 1 >= CustomMin) && (CustomMax <= 0 || c.Index + 1 <= CustomMax)
                              && !_skippedKeys.Contains(c.Text))];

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
            ReaderSelection.Select(_auth.CurrentUserId);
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

    partial void OnSelectedBookChanged(Book? value)
    {
        // RequestOpenList loads the book itself once the scope is set.
        if (_pendingBookId is null)
            Load(value);
    }

    void Load(Book? book) => _ = OpenListAsync(book);

    async Task OpenListAsync(Book? book)
    {
        StopAll();
        _cards.Clear();
        _sections.Clear();
        _allCards.Clear();
        _loadedBookId = book?.Id;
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
            _cards.AddRange(_sections.SelectMany(s => s.Cards.Select(c => c with { Index = s.Index })));
            _allCards.AddRange(_cards);
            _pinyinMastered = _mastery?.MasteredWordSet ?? _pinyinMastered;
            if (_skipped is not null && _auth.CurrentUserId is { } reader)
            {
                _allSkippedEntries = await _skipped.GetSkippedAsync(reader, book.Id);
                _skippedKeys = _allSkippedEntries.Select(e => e.WordText).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            CardCount = _cards.Count;
            _rebuildingSections = true;
            BuildSectionOptions(_cards);
            ListHasSections = Sections.Count > 1;
            _rebuildingSections = false;
            SelectedSection = Sections.FirstOrDefault(s => s.Kind == SelectedSection?.Kind && Equals(s.Tag, SelectedSection?.Tag))
                              ?? Sections[0];
            HasSkippedWords = _allSkippedEntries.Count > 0;
            SkippedWordItems.Clear();
            foreach (var e in _allSkippedEntries)
                SkippedWordItems.Add(new SkippedWordItem(e.WordText, UnskipAsync));
            RebuildDeck();
            OnPropertyChanged(nameof(HasLists));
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
        ApplySectionScope(value);
        RememberSelection();
        OnPropertyChanged(nameof(HasPlayableDeck));
        OnPropertyChanged(nameof(CanStartGame));
        OnPropertyChanged(nameof(ShowHubWords));
    }

    void RebuildDeck()
    {
        _flashCards.Clear();
        _flashCards.AddRange(PickRandomly ? GamePlayableCards.OrderBy(_ => Random.Shared.Next()) : GamePlayableCards);
        Cards.Clear();
        foreach (var c in _flashCards)
            Cards.Add(new SpokenCardView(c));
        RefreshWords();
        FlashIndex = 0;
        RefreshCardBreakdown();
        OnPropertyChanged(nameof(FlashPositionText));
        OnPropertyChanged(nameof(CurrentCardText));
        // FlashIndex may stay 0, so the steppers are told of the new deck here.
        NextFlashCardCommand.NotifyCanExecuteChanged();
        PreviousFlashCardCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPinyinModeChanged(PinyinModeOption? value)
    {
        if (value is null)
            return;
        _pinyinMode = value.Mode;
        if (!_seedingPinyinMode)
            _mastery?.SyncFadeFrom(value.Mode);
        NotifyPinyinChanged();
    }

    // --- Mode chooser ---------------------------------------------------

    [RelayCommand] void ShowLeaderboard() => SwitchMode(WordListMode.Leaderboard);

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
            CancelGame();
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

    void BeginFlashCardsTask()
    {
        RebuildDeck();
        _flashViewOpen = true;
        if (SelectedBook is { } book)
            _flashCapture.Open(book.Id, SelectedSection?.SectionIndex, _flashCards.Count, DateTimeOffset.Now);
        _flashTask.Open(DateTimeOffset.Now);
        NoteFlashInteraction();
    }

    void NoteFlashInteraction() => _flashCapture.NoteInteraction(DateTimeOffset.Now, CurrentCard?.LineNumber);

    bool CanStepFlash() => _flashCards.Count > 0;

    [RelayCommand(CanExecute = nameof(CanStepFlash))]
    void NextFlashCard()
    {
        FlashIndex = FlashIndex + 1 < _flashCards.Count ? FlashIndex + 1 : Loop ? 0 : FlashIndex;
        ShowEnglish = false;
        NoteFlashInteraction();
    }

    [RelayCommand(CanExecute = nameof(CanStepFlash))]
    void PreviousFlashCard()
    {
        FlashIndex = FlashIndex > 0 ? FlashIndex - 1 : Loop ? _flashCards.Count - 1 : 0;
        ShowEnglish = false;
        NoteFlashInteraction();
    }

    bool HasDeck() => CardCount > 0;

    [RelayCommand(CanExecute = nameof(HasDeck))]
    void ToggleReveal()
    {
        ShowEnglish = !ShowEnglish;
        _cardShowingTranslation = ShowEnglish ? FlashIndex : -1;
        OnPropertyChanged(nameof(ShowItemTranslation));
        NoteFlashInteraction();
    }

    /// <summary>Flips the card (the page's tap on the word).</summary>
    [RelayCommand]
    void FlashCardTapped(object? _) => ToggleReveal();

    [RelayCommand(CanExecute = nameof(HasDeck))]
    void ShuffleFlashCards()
    {
        var rng = new Random();
        var shuffled = _flashCards.OrderBy(_ => rng.Next()).ToList();
        _flashCards.Clear();
        _flashCards.AddRange(shuffled);
        FlashIndex = 0;
        OnPropertyChanged(nameof(CurrentCardText));
        NoteFlashInteraction();
    }

    [RelayCommand(CanExecute = nameof(HasDeck))]
    async Task ListenFlashCard()
    {
        _speakCts?.Cancel();
        _speakCts = new CancellationTokenSource();
        NoteFlashInteraction();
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
                NoteFlashInteraction();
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

    /// <summary>The game's length presets: a number of cards, or the whole deck (0).</summary>
    public IReadOnlyList<GamePreset> GamePresets => Presets;

    static readonly IReadOnlyList<GamePreset> Presets =
        [new("Short (5 cards)", 5), new("Standard (10 cards)", 10), new("Long (20 cards)", 20), new("Whole list", 0)];

    /// <summary>Raised when a preset is picked; the page applies its length.</summary>
    public event Action<GamePreset>? PresetApplied;

    /// <summary>The picked length preset; picking one raises <see cref="PresetApplied"/>.</summary>
    [ObservableProperty]
    private GamePreset? selectedGamePreset = Presets[^1];

    partial void OnSelectedGamePresetChanged(GamePreset? value)
    {
        if (value is not null)
            PresetApplied?.Invoke(value);
    }

    /// <summary>How many cards a game deals; 0 for the whole deck.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameLengthText))]
    private int gameLength;

    /// <summary>Whether <see cref="GameLength"/> is the picked preset's; a length set any other way is custom.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameLengthText))]
    private bool gameLengthIsPreset = true;

    partial void OnGameLengthChanged(int value)
    {
        if (value != SelectedGamePreset?.Questions)
            GameLengthIsPreset = false;
    }

    public string GameLengthText => (GameLength > 0 ? $"{GameLength} cards a game" : "Every card of the list") + (GameLengthIsPreset ? "" : " (custom)");

    /// <summary>True between two cards of a game: the last card's reaction shows and the next is not yet picked.</summary>
    [ObservableProperty]
    private bool gameBetweenRound;

    /// <summary>Ends the hold between two cards: the last card's reaction is put away for the next pick.</summary>
    public void EndGameHold() => ShowReaction = false;

    [RelayCommand]
    void StartGame()
    {
        if (!HasPlayableDeck)
            return;
        var rng = new Random();
        _engine = new CardGameEngine(GamePlayableCards.OrderBy(_ => rng.Next()).Take(GameLength > 0 ? GameLength : int.MaxValue))
            { Config = new CardGameConfig(SecondsPerCard) };
        _game = new CardGame(_engine.TotalCards);
        _engine.Deal();
        _game.Phase = GamePhase.AwaitingPick;
        _gameOutcomes.Clear();
        _gameClock.Restart();
        GameState = CardGameState.Reading;
        _activeSlot = -1;
        SyncGameSlots();
    }

    void SyncGameSlots()
    {
        GameSlots.Clear();
        if (_engine is null)
            return;
        for (int i = 0; i < _engine.Slots.Count; i++)
            GameSlots.Add(new GameTableSlot(i, _engine.Slots[i]));
        if (_game is not null)
            _game.CurrentIndex = Math.Min(_engine.CardsPlayed, Math.Max(0, _game.TotalCards - 1));
        GameScore = _engine.TotalScore;
        GameMaxScore = _engine.MaxScore;
        CardsPlayed = _engine.CardsPlayed;
    }

    /// <summary>The child picked a card: it listens for the word, scores it, and deals a new card.</summary>
    [RelayCommand]
    async Task CardSlotClick(object? slot)
    {
        if (_engine is null || _cardBusy || slot is not GameTableSlot { Card: { } card } picked)
            return;
        _cardBusy = true;
        GameBetweenRound = false;
        _activeSlot = picked.Index;
        if (_game is not null)
            _game.Phase = GamePhase.ReadyToPlay;
        ActiveCardText = card.Text;
        ShowReaction = false;
        OnPropertyChanged(nameof(IsListening));
        OnPropertyChanged(nameof(IsAwaitingPick));
        _cardCts = new CancellationTokenSource();
        try
        {
            var path = await RecordTakeAsync(SecondsPerCard, _cardCts.Token);
            if (_game is not null)
                _game.Phase = GamePhase.Scoring;
            GameState = CardGameState.Scoring;
            var outcome = await ScoreSpokenAsync(card, path, _cardCts.Token);
            _gameOutcomes.Add(outcome);
            _engine.Play(picked.Index, CardScorer.Score(outcome.AlignmentPct));
            ReactionEmoji = outcome.Points >= 5 ? "🌟" : outcome.Points >= 3 ? "👍" : outcome.Points > 0 ? "🙂" : "🔁";
            ReactionText = outcome.Said.Length == 0 ? "Nothing heard" : $"Heard: {outcome.Said}";
            ShowReaction = true;
            SyncGameSlots();
            if (_game is not null)
                _game.Phase = _engine.IsComplete ? GamePhase.Completed : GamePhase.ReadyForNextPick;
            GameBetweenRound = !_engine.IsComplete;
            GameState = _engine.IsComplete ? CardGameState.Complete : CardGameState.Reading;
            OnPropertyChanged(nameof(IsNotBusy));
            if (_engine.IsComplete)
                await FinishGameAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Card game take failed");
            ErrorMessage = "The take could not be scored.";
            if (_game is not null)
                _game.Phase = GamePhase.AwaitingPick;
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
            _testItems.AddRange(GamePlayableCards);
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

    // --- Leaderboard ----------------------------------------------------

    async Task LoadLeaderboardAsync()
    {
        if (_gameResults is null || SelectedBook is not { } book)
            return;
        LeaderboardBusy = true;
        try
        {
            _gameResults.Keep(book.Id, await _gameResults.GetForBookAsync(book.Id));
            OnGameResultsChanged();
            LeaderboardEmpty = LeaderboardRows.Count == 0;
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

    /// <summary>The write stage last handed to the spelling page.</summary>
    [ObservableProperty]
    private AlmeBex.Core.Spelling.SpellingMode selectedWriteStage = AlmeBex.Core.Spelling.SpellingMode.Write;

    void StartSpellingPlay(bool hideCharacters)
    {
        if (SelectedBook is not { } book)
            return;
        var stage = hideCharacters ? AlmeBex.Core.Spelling.SpellingMode.Test : AlmeBex.Core.Spelling.SpellingMode.Write;
        var request = new SpellingPlayRequest(stage, book.Id, SelectedSection?.SectionIndex, Language) { WriteStage = stage };
        WritePracticeRequested?.Invoke(this, request with { StudyWords = new(request, [.. GamePlayableCards.Select(c => c.Text)]) });
    }

    // --- Card game state -------------------------------------------------

    /// <summary>The game in play; null before a game starts and after it is cancelled.</summary>
    CardGame? _game;

    /// <summary>The card game's table: one slot per card place.</summary>
    public ObservableCollection<GameTableSlot> GameSlots { get; } = [];

    /// <summary>The character whose breakdown is open over the game; null when none is.</summary>
    public CharacterBreakdownItem? BreakdownPick { get; private set; }

    /// <summary>The character whose breakdown is open over the recall reveal; null when none is.</summary>
    public CharacterBreakdownItem? RecallBreakdown { get; private set; }

    /// <summary>Stops a game mid-way and clears its table.</summary>
    void CancelGame()
    {
        _cardCts?.Cancel();
        _gameClock.Stop();
        _engine = null;
        _game = null;
        _activeSlot = -1;
        GameBetweenRound = false;
        GameSlots.Clear();
        GameState = CardGameState.NotStarted;
        OnPropertyChanged(nameof(IsNotBusy));
        OnPropertyChanged(nameof(GameProgressText));
        OnPropertyChanged(nameof(SecondsPerCardText));
    }

    // --- Modes and visits ------------------------------------------------

    /// <summary>The list's writing tasks switch; on unless the list turns them off.</summary>
    bool _writeActivityEnabled = true;

    /// <summary>The children's mode switch ("Barnemodus"); true shows the pickers.</summary>
    bool _childActivityEnabled = true;

    /// <summary>Index of the flash card whose translation is shown; -1 when none is.</summary>
    int _cardShowingTranslation = -1;

    /// <summary>True while one card at a time is on screen (the flash cards).</summary>
    bool _singleCardInView;

    /// <summary>Whether the single-card controls (breakdown, reveal) are shown.</summary>
    bool ShowSingleCardControls => _singleCardInView && HasCards;

    partial void OnModeChanged(WordListMode value)
    {
        _singleCardInView = value == WordListMode.FlashCards;
        // Leaving a finished test for another activity ends the finished state, so the page shows
        // that activity rather than the test's results.
        if (value != WordListMode.Test && IsTestComplete)
            CancelTest();
        OnPropertyChanged(nameof(ShowSectionPicker));
        OnPropertyChanged(nameof(CanStartGame));
    }

    /// <summary>Ends the flash-card task: its time and cards are saved.</summary>
    void EndFlashCardsTask()
    {
        if (_flashViewOpen)
            _ = SaveFlashSessionAsync(completed: false);
    }

    ModeEntering _entering = null!;

    /// <summary>Which arrival at the page this is; mode messages carry it.</summary>
    public int EntryId { get; private set; }

    /// <summary>Starts the entered mode afresh: the state its reset names is cleared.</summary>
    void OnEnteringMessage(EnteringModeMessage message)
    {
        if (message.EntryId != EntryId)
            return;
        switch (message.Reset)
        {
            case "flash":
                _cardShowingTranslation = -1;
                ShowEnglish = false;
                break;
            case "game" when IsGameComplete:
                CancelGame();
                break;
            case "test" when IsTestComplete:
                CancelTest();
                break;
            case "recall" when _recall is null:
                RecallMissed.Clear();
                break;
        }
    }

    /// <summary>Which book the hint options speak about.</summary>
    public HintAsset? HintScope { get; private set; }

    /// <summary>True once practice on this visit has been credited.</summary>
    bool _practisedOnThisVisit;

    SpokenFeedbackQueue? _spokenFeedback;
    readonly ScreenWakeLock _wakeLocker = new();

    /// <summary>Raised when a page over the player opens; while one listens the player keeps its mode.</summary>
    public event EventHandler? VisiblePageAppears;

    /// <summary>A results page waiting for the leaderboard's rows before it opens.</summary>
    bool _resultsPending;

    /// <summary>Opens the leaderboard a finished round asked for, once its rows are here.</summary>
    void TryOpenPendingResults()
    {
        if (!_resultsPending || LeaderboardRows.Count == 0)
            return;
        _resultsPending = false;
        Mode = WordListMode.Leaderboard;
    }

    // --- Lists and scopes ------------------------------------------------

    /// <summary>Cards of every list loaded this visit.</summary>
    readonly List<ListCard> _allCards = [];
    /// <summary>The book RequestOpenList is loading; null otherwise.</summary>
    Guid? _pendingBookId;
    /// <summary>The book whose cards are loaded.</summary>
    Guid? _loadedBookId;

    /// <summary>The reader's own range filter.</summary>
    readonly CardFilter _cardFilter = new();

    /// <summary>First section of the range (1-based); 0 for no lower bound.</summary>
    [ObservableProperty] private int customMin;
    /// <summary>Last section of the range (1-based); 0 for no upper bound.</summary>
    [ObservableProperty] private int customMax;
    /// <summary>Whether the reader's own range fields are shown.</summary>
    [ObservableProperty] private bool showCustomRange;

    bool _pickRandomly = CardFilter.PickRandomly;

    /// <summary>Whether the deck is shuffled.</summary>
    public bool PickRandomly
    {
        get => _pickRandomly;
        set
        {
            if (SetProperty(ref _pickRandomly, value))
            {
                OnPropertyChanged(nameof(ShowIndex));
                SaveCardFilter();
            }
        }
    }

    /// <summary>Card numbers are shown while the deck runs in list order.</summary>
    public bool ShowIndex => !PickRandomly;

    /// <summary>Shows or hides the reader's own range fields.</summary>
    [RelayCommand]
    void ToggleCustomRange() => ShowCustomRange = !ShowCustomRange;

    /// <summary>Rebuilds the deck from the range and tells the views what follows from it.</summary>
    void ApplyCardFilter()
    {
        RebuildDeck();
        OnPropertyChanged(nameof(HasPlayableDeck));
        OnPropertyChanged(nameof(CanStartGame));
        OnPropertyChanged(nameof(ShowHubWords));
        OnPropertyChanged(nameof(ShowAllSkippedHint));
    }

    /// <summary>Keeps the range and the shuffle choice for the next scope change and the next visit.</summary>
    void SaveCardFilter()
    {
        if (SelectedSection?.Kind is null or SectionScopeKind.All or SectionScopeKind.Numbers)
        {
            (_cardFilter.CustomMin, _cardFilter.CustomMax) = (CustomMin, CustomMax);
            if (CardFilter.FirstCustomMin == 0 && CustomMin > 0)
                (CardFilter.FirstCustomMin, CardFilter.FirstCustomMax) = (CustomMin, CustomMax);
        }
        if (SelectedSection?.Kind is null or SectionScopeKind.All)
            CardFilter.PickRandomly = _pickRandomly;
    }

    /// <summary>The section picker's entries after "Hele listen": the list's own sections, its seasons, a custom range.</summary>
    static IEnumerable<(SectionScopeKind Kind, int? Tag, string Label)> Entries(IReadOnlyList<int> division, int homeworkDivisions, bool isWordList)
    {
        foreach (var index in division)
            yield return (SectionScopeKind.Half, index, $"Afsnit {index + 1}");
        if (homeworkDivisions > 1)
            yield return (SectionScopeKind.Halves, null, $"{homeworkDivisions} sæsoner");
        if (isWordList || division.Count > 0)
            yield return (SectionScopeKind.Numbers, null, "Vælg numre");
    }

    // --- Reading aloud and listening -------------------------------------

    /// <summary>Stops a word being read aloud.</summary>
    void StopReadAloud()
    {
        _speakCts?.Cancel();
        _tts.Stop();
        _tapToHear.Stop();
    }

    /// <summary>Stops the flash cards' play-all run.</summary>
    void StopPlayAll() => StopFlash();

    /// <summary>The recogniser listening for the current card; null while nothing listens.</summary>
    SpeechRecognizer? _recognizer;

    /// <summary>The deck as the listening pane shows it.</summary>
    public ObservableCollection<SpokenCardView> Cards { get; } = [];

    /// <summary>Index in <see cref="Cards"/> of the card being spoken; null when none is.</summary>
    int? CurrentSpeakIndex => _lastSpokenIndex;

    /// <summary>When listening last stopped.</summary>
    DateTimeOffset? _listeningStoppedAt;

    void ListeningStoppedAt() => _listeningStoppedAt = DateTimeOffset.Now;

    /// <summary>Ticks the listening countdown.</summary>
    readonly System.Timers.Timer _tickTimer = new(1000);

    /// <summary>Tells the views whether listening is possible and running.</summary>
    void RefreshSpeakEnabled()
    {
        OnPropertyChanged(nameof(CanListen));
        OnPropertyChanged(nameof(ShowListeningTransport));
    }

    /// <summary>Scores one spoken card from the feedback queue and shows its verdict.</summary>
    async Task ScoreSpokenCardAsync(ListCard card, string path, int deckIndex, CancellationToken ct)
    {
        var outcome = await ScoreSpokenAsync(card, path, ct);
        RunOnUi(() => ShowSpokenFeedback(card, outcome, deckIndex));
    }

    // --- Pinyin ----------------------------------------------------------

    /// <summary>The list's own pinyin mode; null follows the reader's setting.</summary>
    PinyinVisibility? _pinyinMode;

    /// <summary>Whether the words' pinyin is on screen at all.</summary>
    public bool WordsAreVisible => PinyinMode != PinyinVisibility.Hidden || _pinyinRevealed;

    /// <summary>A line saying how pinyin is shown.</summary>
    public string PinyinStatus => PinyinMode switch
    {
        PinyinVisibility.Always => "Pinyin vises altid",
        PinyinVisibility.FadeMastered => "Pinyin falmer for kendte ord",
        _ => _pinyinRevealed ? "Pinyin vist" : "Pinyin skjult",
    };

    /// <summary>True once the reader revealed pinyin on this visit.</summary>
    bool _pinyinRevealed;

    // --- Recall ----------------------------------------------------------

    /// <summary>The recall round underway; null before one starts and after it ends.</summary>
    RecallSession? _recall;
    /// <summary>The segment the recall run plays.</summary>
    RecallSegment? _recallSegment;
    /// <summary>The questions the next run asks.</summary>
    readonly List<RecallQuestion> _recallQuestions = [];
    int _recallOptionsPerQuestion = RecallQuestionBuilder.OptionCount;
    bool _recallAnswerBySpeech;
    /// <summary>The difficulty set for recall; null uses the default.</summary>
    RecallDifficulty? _difficulty;
    TimeSpan _recallRevealDwell = TimeSpan.FromSeconds(2);
    bool _recallRevealDwellAuto;
    /// <summary>How many of the list's words the run covers.</summary>
    int _recallCoveredItems;
    /// <summary>Times an answer; stopped on every answer and round change.</summary>
    readonly System.Timers.Timer _recallTimer = new(1000);
    /// <summary>True while the key is said after a judgement.</summary>
    bool _recallYellow;
    /// <summary>True while the hint panel is open.</summary>
    bool _recallHintOpen;
    RecallResultStore _recallResults = null!;

    /// <summary>Whether recall answers are spoken rather than tapped.</summary>
    public bool RecallAnswerBySpeech
    {
        get => _recallAnswerBySpeech;
        set => SetProperty(ref _recallAnswerBySpeech, value);
    }

    /// <summary>Whether near misses count as right.</summary>
    [ObservableProperty] private bool recallSoftMatching;

    /// <summary>Whether the stage panel is open over the recall screen.</summary>
    [ObservableProperty] private bool recallStagePanelOpen;

    /// <summary>Whether speech can be recognised on this machine.</summary>
    bool CanSpeakLocally => _asr?.IsAvailable == true;

    /// <summary>Builds the run's questions from the playable cards.</summary>
    void SetupRecall()
    {
        _recallSegment = RecallSegment.SayingRecall;
        _recallQuestions.Clear();
        _recallQuestions.AddRange(RecallQuestionBuilder.Build(GamePlayableCards, new Random()));
        _recallCoveredItems = _recallQuestions.Count;
        RecallMissed.Clear();
        RecallHasNothingToAsk = _recallQuestions.Count == 0;
        RecallSkippedNote = GamePlayableCards.Count > _recallQuestions.Count
            ? $"{GamePlayableCards.Count - _recallQuestions.Count} ord uden betydning er sprunget over." : "";
        RecallIsComplete = false;
        RecallScoreLine = "";
    }

    void ShuffleRecallQuestions()
    {
        var shuffled = _recallQuestions.OrderBy(_ => Random.Shared.Next()).ToList();
        _recallQuestions.Clear();
        _recallQuestions.AddRange(shuffled);
    }

    void RefreshRecallSpeakEnabled() => OnPropertyChanged(nameof(RecallAnswerBySpeech));

    /// <summary>Shows the round as it stands: the prompt, the options, the progress and, at the end, the score.</summary>
    void NotifyRecallRound()
    {
        var run = _recall;
        RecallOptions.Clear();
        if (run?.Current is { } q && run.Phase != RecallPhase.Reviewing)
        {
            RecallPrompt = q.Prompt;
            RecallPromptPinyin = q.PromptPinyin;
            RecallProgress = $"Spørgsmål {run.Index + 1} af {run.Count}";
            var chosen = run.Phase == RecallPhase.Revealed ? run.Answers[^1].ChosenAnswer : null;
            foreach (var o in q.Options)
            {
                var vm = new RecallOptionVm(o.Text, o.IsCorrect);
                if (chosen is not null)
                    vm.Reveal(o.Text == chosen);
                RecallOptions.Add(vm);
            }
        }
        else
        {
            RecallPrompt = RecallPromptPinyin = RecallProgress = "";
        }
        RecallAnswerRevealed = run?.Phase == RecallPhase.Revealed;
        RecallIsComplete = run is null ? RecallIsComplete : run.Phase == RecallPhase.Reviewing;
        if (run is not null)
            RecallScoreLine = run.Phase == RecallPhase.Reviewing && run.Asked > 0 ? $"{run.Corrected} af {run.Asked} rigtige" : "";
        OnPropertyChanged(nameof(HasRecallSkippedNote));
        OnPropertyChanged(nameof(RecallAllCorrect));
    }

    void LogRecallHintIfOpen()
    {
        if (_recallHintOpen)
            _logger.LogInformation("Recall hint was open on round {Round}", _recall?.Index + 1);
    }

    /// <summary>The answered questions of a run, the ones a save records.</summary>
    static IReadOnlyList<RecallOutcome> RecallSaveCandidates(RecallSession run) => run.Answers;

    UsageFlags UsageFlagsOf(RecallSegment? segment) =>
        (PickRandomly ? UsageFlags.Shuffled : UsageFlags.None) | (RecallAnswerBySpeech ? UsageFlags.Spoken : UsageFlags.None);

    /// <summary>Answers the recall round with a tapped option.</summary>
    [RelayCommand]
    void ChooseRecallOption(RecallOptionVm? chosen)
    {
        if (chosen is not null)
            AnswerRecall(chosen);
    }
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
public sealed record RecallMissedVm(string Prompt, string CorrectAnswer, string ChosenAnswer)
{
    public RecallMissedVm(RecallOutcome outcome, IPinyinService? pinyin)
        : this(outcome.Prompt, outcome.CorrectAnswer, outcome.ChosenAnswer)
    {
    }
}
