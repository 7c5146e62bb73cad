using System.Collections.ObjectModel;
using AlmeBex.Services;
using AlmeBex.Telemetry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Recall;
using AlmeBex.Core.Audio;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Reading;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.Games;
using AlmeBex.Core.Leveling;
using AlmeBex.Core.Maths;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Text;
using Velbelor.Telemetry;

namespace AlmeBex.ViewModels;

/// <summary>The studying hub: one word list plus its activities — writing, flash cards, card game and test.</summary>
public partial class WordListPlayViewModel : ObservableObject
{
    /// <summary>The active mode as a select-one selection.</summary>
    public ObservableCollection<CardSlot> Slots { get; } = [];
    /// <summary>
    /// With no game every phase flag below is false, because a null phase never equals or matches a
    /// value.
    /// </summary>
    public bool IsGameNotStarted => _engine is null;
    public bool IsGamePreparing => _game?.Phase == GamePhase.Preparing;
    public bool IsAwaitingPick => _game?.Phase is GamePhase.ReadyToPlay or GamePhase.AwaitingPick;
    public bool IsListening => _game?.Phase is GamePhase.ReadyToPlay or GamePhase.AwaitingPick;
    public bool IsScoring => _game?.Phase is GamePhase.Scoring or GamePhase.ReadyForNextPick;
    public bool IsScoringBusy => _game?.Phase is GamePhase.Scoring;
    public bool IsGameComplete => _game?.Phase == GamePhase.Completed;
    public bool IsGameInProgress => _game is not null;
    /// <summary>
    /// With no engine the comparison is false, so the seconds text shows.
    /// </summary>
    public string SecondsPerCardText => _engine?.Config.SecondsPerCard == CardGameEngine.PauseUntilTapped
        ? "Her den Kort" : $"{SecondsPerCard:0} sek";
    /// <summary>
    /// CurrentIndex is zero-based and shown one-based, so index 0 of 12 reads "Kort 1 af 12". The
    /// text is empty with no game or no cards.
    /// </summary>
    public string GameProgressText => _game is null || _game.TotalCards == 0 ? "" : $"Kort {_game.CurrentIndex + 1} af {_game.TotalCards}";
    /// <summary>
    /// A game can start only with cards left after the scope and no breakdown pick open.
    /// </summary>
    public bool CanStartGame => HasPlayableDeck && BreakdownPick is null;
    /// <summary>Rebuilds the picker's items from the current cards and tones.</summary>
    private void SyncSlots()
    {
        // The picker is rebuilt in full in a fixed order. At most one slot is marked selected,
        // since each compares Mode with a different value, and in Hub mode none is.
        Slots.Clear();
        Slots.Add(new CardSlot("Ordbog", WordListMode.Execute, "Alle kortene", Glyphs.Pencil,
            Mode == WordListMode.Execute));
        Slots.Add(new CardSlot("Flash Cards", WordListMode.FlashCards,
            HasCards ? $"{_cards.Count} kort" : "Ingen kort endnu", Glyphs.FlashCards,
            Mode == WordListMode.FlashCards));
        Slots.Add(new CardSlot("Kortspil", WordListMode.CardGame, "Sig ordene højt", Glyphs.Play,
            Mode == WordListMode.CardGame));
        Slots.Add(new CardSlot("Prøv dig selv", WordListMode.Test,
            HasCards ? $"{_cards.Count} ord" : "Ingen ord endnu", Glyphs.Check,
            Mode == WordListMode.Test));
        // With recall off its slot is left out, so Stjernetavlen moves up one place.
        if (ProductFeatures.WordListRecallEnabled)
        {
            Slots.Add(new CardSlot("Sig-det-igen", WordListMode.Recall,
                HasCards ? $"{_cards.Count} ord" : "Ingen ord endnu", Glyphs.RecallSmiley,
                Mode == WordListMode.Recall));
        }
        Slots.Add(new CardSlot("Stjernetavlen", WordListMode.Leaderboard,
            HasCards ? "Sammen med de andre" : "Bliv den første",
            Glyphs.LeaderboardTrophy, Mode == WordListMode.Leaderboard));
    }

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
        _sessions = sessions;
        _uploadPreparer = uploadPreparer;
        _tts = tts;
        _readAloud = readAloud;
        _pinyin = pinyin;
        _decoder = decoder;
        _gameResults = gameResults;
        _activity = activity;
        _gameAudio = gameAudio;
        _flashcardSessions = flashcardSessions;
        _speaker = speaker;
        _wordListTests = wordListTests;
        _pinyinSettings = pinyinSettings;
        _mastery = mastery;
        _composition = composition;
        _selectionMemory = selectionMemory;
        _skipped = skipped;
        _review = review;
        _listenGate = listenGate;
        _recallChecks = recallChecks;
        // With no repository nothing is attached, and that list simply gets no change updates.
        _skipped?.Changed += OnSkippedWordsChanged;
        _gameResults?.Changed += OnGameResultsChanged;
        // A null email makes the comparison null, and "== true" turns that into false. The match
        // ignores surrounding spaces and letter case.
        IsSkipAdmin = auth.CurrentEmail?.Trim().Equals(SkipAdminEmail, StringComparison.OrdinalIgnoreCase) == true;
        // The picker is filled once here so it is not empty before a list loads.
        SyncSlots();
        JoinPlayer();
    }

    /// <summary>True once the user chose the flash cards activity.</summary>
    public bool IsFlashCards => Mode == WordListMode.FlashCards;
    public bool IsCardGame => Mode == WordListMode.CardGame;
    public bool IsTest => Mode == WordListMode.Test;
    /// <summary>
    /// True while the Sig-det-igen game is on — either the page is the game itself, a pick card
    /// was chosen just above it, or the inline reveal is still showing.
    /// </summary>
    public bool IsRecall => (Mode == WordListMode.Recall || RecallBreakdown is not null)
        && ProductFeatures.WordListRecallEnabled;

    public bool IsLeaderboard => Mode == WordListMode.Leaderboard;

    /// <summary>
    /// Whether the current card is the expanded one, showing its English translation. Only one
    /// card is ever expanded; tapping another card moves it there.
    /// </summary>
    public bool ShowItemTranslation => _singleCardInView && FlashIndex == _cardShowingTranslation;

    /// <summary>Opens the flash cards — entered from either hub's activity strip.</summary>
    [RelayCommand]
    private void ShowFlashCards() => SwitchMode(WordListMode.FlashCards);

    /// <summary>Opens the card game — entered from either hub's activity strip.</summary>
    [RelayCommand]
    private void ShowCardGame() => SwitchMode(WordListMode.CardGame);

    /// <summary>Opens the test — entered from either hub's activity strip.</summary>
    [RelayCommand]
    private void ShowTest() => SwitchMode(WordListMode.Test);

    /// <summary>Switches mode, resetting the incoming mode's state; see <see cref="EnteringModeMessage.Reset"/> for what survives.</summary>
    private void SwitchMode(WordListMode target)
    {
        // Leaving recall first saves an unfinished run before Mode changes. With no round underway
        // it does nothing.
        LeaveRecall();
        // Time spent in the flash cards counts as practice.
        if (target == WordListMode.FlashCards)
            BeginFlashCardsTask();
        else
            EndFlashCardsTask();

        if (target == WordListMode.FlashCards)
            NoteFlashInteraction();
        Mode = target;
        // SyncSlots marks the selected slot by comparing against Mode, so it must follow the
        // assignment.
        SyncSlots();
        RefreshCardBreakdown();
        // Modes outside the switch, such as Hub or Execute, send a null Reset.
        WeakReferenceMessenger.Default.Send(new EnteringModeMessage(EntryId, target,
            Reset: target switch
            {
                WordListMode.FlashCards => "flash",
                WordListMode.CardGame => "game",
                WordListMode.Test => "test",
                WordListMode.Recall => "recall",
                WordListMode.Leaderboard => "leaderboard",
                _ => null
            }));
    }

    /// <summary>True when the reader has a word list selected, so the view shows it rather than the picker.</summary>
    public bool HasSelection => SelectedBook != null;

    /// <summary>True when the selected word list has at least one card, so there is something to play.</summary>
    public bool HasCards => _cards.Count > 0;

    /// <summary>
    /// True when the chosen section scope leaves something to practise. The scope is part of
    /// every activity, not just the card game: pick sections 3-5 and the flash cards, the test
    /// and the recall game all draw from those sections alone.
    /// </summary>
    public bool HasPlayableDeck => GamePlayableCards.Count > 0;

    /// <summary>Whether a game is not underway, so page changes can proceed.</summary>
    public bool IsNotBusy => _game is null || _game.Phase == GamePhase.Completed;
    /// <summary>True once any of the reader's word lists has a studyable card.</summary>
    public bool HasLists => _allCards.Any(c => c.HasContent);

    /// <summary>Whether a "your lists have no words" hint should be shown: some list is selected and activities aren't hidden.</summary>
    public bool ShowNoCardsHint => HasSelection && AreActivitiesEnabled && !HasCards;

    /// <summary>Hint that every word in the selected section is knocked down.</summary>
    public bool ShowAllSkippedHint => HasSelection && AreActivitiesEnabled && HasCards && !HasPlayableDeck;

    /// <summary>
    /// Which part of the current word list the activities work with: the whole list or one of
    /// its sections.
    /// </summary>
    public ObservableCollection<SectionOption> Sections { get; } = [];

    /// <summary>
    /// Restores how the last session was set up — which activity and which section scope.
    /// </summary>
    private void RecallSelection()
    {
        var was = _selectionMemory?.Recall();
        if (was is null)
            return;
        // The memory stores the scope as text; turn it back into the picker's scope kind.
        var wanted = Enum.TryParse<SectionScopeKind>(was.Value.Scope, out var kind) ? kind : SectionScopeKind.All;
        int? section = was.Value.Section is { } n ? n : null;
        var match = Sections.FirstOrDefault(s => s.Kind == wanted && s.Matches(section));
        if (match is not null)
            SelectedSection = match;
        // A number range with no section restores the first custom range.
        else if (was.Value.Scope == SectionScopeKind.Numbers.ToString() && section is null)
        {
            // Bounds that were never set fall back to 1..100. A stored min of 0 becomes 1, and a
            // stored max of 1 becomes 100.
            CustomMin = CardFilter.FirstCustomMin > 0 ? CardFilter.FirstCustomMin : 1;
            CustomMax = CardFilter.FirstCustomMax > 1 ? CardFilter.FirstCustomMax : 100;
        }
        // A mode name that is not recognised leaves Mode as it is.
        var mode = SelectionMemory.ModeNamed(was.Value.Mode);
        if (mode is { } m)
            Mode = m;
    }

    /// <summary>Remembers how this session was set up, so the next one opens the same way.</summary>
    private void RememberSelection()
    {
        // Only an int tag is stored as the section. The whole list and any other tag store null.
        int? section = SelectedSection.Tag is int i ? i : null;
        _selectionMemory?.Remember(Mode.ToString(),
            SelectedSection.Kind.ToString(), section,
            (CustomMin, CustomMax));
    }

    /// <summary>
    /// Lets the caller select a word list and jump straight to its own section — a lesson's
    /// words on the lesson page, one list of a two-list set on the list menu. Remembered
    /// selections would otherwise put the last session's scope back in charge.
    /// Passes <paramref name="sectionIndex"/> null with <paramref name="hasSection"/> false for
    /// the whole list instead.
    /// </summary>
    public void RequestOpenList(Guid bookId, int? sectionIndex = null, bool hasSection = false)
    {
        var book = ListBooks.FirstOrDefault(b => b.Id == bookId);
        if (book is null)
            return;
        // If no option matches, the current scope is kept. The scope is set before SelectedBook and
        // Load, so loading sees the requested section.
        var match = Sections.FirstOrDefault(s =>
            hasSection ? s.Kind == SectionScopeKind.Half && s.Matches(sectionIndex)
                       : s.Kind == SectionScopeKind.All);
        if (match is not null)
            SelectedSection = match;
        // _pendingBookId names the book only while Load runs and is null again once Load returns
        // normally.
        _pendingBookId = book.Id;
        SelectedBook = book;
        Load(book);
        _pendingBookId = null;
    }

    /// <summary>
    /// Applies the chosen section scope to the picker's range fields.
    /// </summary>
    private void ApplySectionScope(SectionOption value)
    {
        // A single section narrows the range filter to that section alone.
        if (value.Kind is SectionScopeKind.Half or SectionScopeKind.Page or SectionScopeKind.Halves)
        {
            // Section tags are zero-based and the range is one-based, so tag 2 gives the range
            // 3..3. A tag that is not an int leaves the range as it was.
            if (value.Tag is int index)
                (CustomMin, CustomMax) = (index + 1, index + 1);
        }
        else if (value.Kind == SectionScopeKind.Numbers)
        {
            // Numbers mode opens on a filter of its own, so the reader sees what altering it means.
            if (!ShowCustomRange)
                ToggleCustomRange();
        }
        else
        {
            (CustomMin, CustomMax) = (0, 0);
        }
        // The position goes back to the first card whenever the scope changes.
        FlashIndex = 0;
        ApplyCardFilter();
        // Default to non-random when a narrower section is picked — only the whole list
        // defaults to shuffled. This matches the game's own default (PickRandomly = false).
        // If you mean to shuffle any scope, press the shuffle button; the choice persists.
        _pickRandomly = value.Kind == SectionScopeKind.All
            ? CardFilter.PickRandomly
            : false;
        SaveCardFilter();
        // _pickRandomly is written to the field directly, so its change notices are raised here by
        // hand.
        OnPropertyChanged(nameof(PickRandomly));
        OnPropertyChanged(nameof(ShowIndex));
    }

    /// <summary>Builds the section picker's options from the current list of cards.</summary>
    private void BuildSectionOptions(IReadOnlyList<ListCard> allCards)
    {
        // Cleared before the selection check, so with no list selected the picker has no options
        // at all.
        Sections.Clear();
        if (!HasSelection)
            return;
        // The homework's own season divisions, when any card carries them.
        int homeworkDivisions = allCards.Select(c => c.HomeworkDivision)
            .Where(d => d is >= BookAnalyzer.SeasonWinter and <= BookAnalyzer.SeasonSpring)
            .Distinct()
            .Count();
        // A list with key terms anywhere on it is always treated as a word list.
        bool isWordList = allCards.Any(c => c.Type == CardType.KeyWord);
        // A source's own split beats the generic halves.
        var division = WordListDivisions.ForCards(allCards);
        // A note book page is studied whole, never split into sections.
        var page = _loadedBookId is { } loadedId
                   && ListBooks.FirstOrDefault(b => b.Id == loadedId) is { IsNoteBook: true };
        // A note book page gets only the whole list and a single page entry. Other lists take
        // their entries from the division, the season count and the word-list flag.
        Add(page
            ? [(SectionScopeKind.Page, null, "Hele siden")]
            : [.. Entries(division, homeworkDivisions, isWordList)]);

        // "Hele listen" is always added first, so Sections[0] is the whole list whenever a list is
        // selected.
        void Add(IReadOnlyList<(SectionScopeKind Kind, int? Tag, string Label)> entries)
        {
            // The whole list keeps the reader's own range filter; the sections replace it.
            Sections.Add(new SectionOption("Hele listen", SectionScopeKind.All, null,
                $"{_cards.Count} kort",
                (_cardFilter.CustomMin, _cardFilter.CustomMax)));
            for (int i = 0; i < entries.Count; i++)
            {
                var tag = entries[i].Tag;
                // Section counts are cumulative. A tag of 2 counts every text card whose Index is
                // 0, 1 or 2, not only that section's own cards, and a null tag counts every text
                // card. Key word cards are never counted here, although "Hele listen" counts all
                // of _cards.
                int at = allCards.Count(c => c.Type == CardType.Text && (tag is null || c.Index <= tag.Value));
                // The same mapping as ApplySectionScope: tag t becomes the range (t + 1, t + 1),
                // and a null tag becomes (0, 0).
                var option = new SectionOption(entries[i].Label, entries[i].Kind, tag,
                    $"{at} kort", tag is { } t ? (t + 1, t + 1) : (0, 0));
                Sections.Add(option);
            }
        }
    }

    /// <summary>Prepares the page each time it is entered: restores the last setup and refreshes the words.</summary>
    public void OnEntering()
    {
        EntryId = _entering.Enter(OnEnteringMessage);
        // The review prompt asks once per arrival at studying; the warm-up rules live in the service.
        _review?.AskAfterStudying();
        RecallSelection();
        RefreshWords();
        // Hint options answer about the page that was just opened.
        HintScope = HintAsset.ForBook(SelectedBook);
        // Clear the "practised on this visit" memo so the dwell credit fires once per visit.
        _practisedOnThisVisit = false;
        // Feedback still sounding from the last visit is stopped.
        _spokenFeedback?.Stop();
        // This is logged after RecallSelection, so the mode recorded is the restored one.
        LogGraceViewHidden();
        _wakeLocker.Allow();
        return;

        void LogGraceViewHidden() =>
            _telemetry.Track(TelemetryEvents.GraceViewHidden, new Dictionary<string, string?>
            {
                ["bookId"] = SelectedBook?.Id.ToString(),
                ["mode"] = Mode.ToString()
            });
    }

    /// <summary>The words of the selected word list, for the hub's ordbog.</summary>
    public ObservableCollection<SpellingHubWord> Words { get; } = [];
    /// <summary>Whether the selected words can be said to the reader by tapping — speech exists and is not switched off.</summary>
    public bool CanTapToHear => _tts is not null && _readAloud?.Enabled != false && HasCards;
    /// <summary>
    /// Stops any word being said at once on the way out, whichever mode spoke it, so nothing
    /// keeps talking after the hub has closed.
    /// </summary>
    public void StopSpeaking()
    {
        StopReadAloud();
        StopFlash();
        _spokenFeedback?.Stop();
    }

    /// <summary>Rebuilds the words screen's list from the selected cards, along with its pinyin toggle.</summary>
    private void RefreshWords()
    {
        // With no selection the words list stays empty.
        Words.Clear();
        if (HasSelection)
        {
            foreach (var card in _cards)
                Words.Add(new SpellingHubWord(_pinyin, card));
        }
    }

    /// <summary>True while the scope-selection hub is showing.</summary>
    public bool IsHub => Mode is WordListMode.Hub or WordListMode.Leaderboard;

    /// <summary>
    /// True only in Hub mode itself, since IsHub also covers the leaderboard.
    /// </summary>
    public bool ShowHubWords => IsHub && Mode != WordListMode.Leaderboard;

    /// <summary>
    /// Opens the hub — used when a list has been played and the reader wants another activity,
    /// or another scope, from the same list. Keeps the book and filter; resets the engines the
    /// way starting a list does.
    /// </summary>
    [RelayCommand]
    private void ShowHub()
    {
        // A running game is cancelled so it does not carry on into the hub.
        if (_game is not null)
            CancelGame();
        StopPlayAll();
        StopReadAloud();
        Mode = WordListMode.Hub;
        // This runs after Mode becomes Hub, so the stored mode is Hub and the next visit reopens
        // on the hub.
        RememberSelection();
        SyncSlots();
    }

    /// <summary>
    /// Settings gate — this word list's switches, or the reader's default (the vuggestue home's
    /// everything-off sets the default off, `Students__default_target_vocabulary_enabled`).
    /// </summary>
    public bool AreActivitiesEnabled =>
        _sessions is not { IsActive: false }
        && (SelectedBook?.ActivityEnabled ?? _users.Current?.DefaultActivityEnabled ?? true);

    /// <summary>Whether the writing tasks are shown — "write down", "read", "repeat" on an item.</summary>
    public bool ShowWriteActivity => AreActivitiesEnabled && _writeActivityEnabled;

    /// <summary>
    /// Whether the mode picker and section picker are shown. The children's "Barnemodus"
    /// switch turns both off, leaving one question on the screen.
    /// </summary>
    public bool ShowHubPickers => AreActivitiesEnabled && _childActivityEnabled;

    /// <summary>Whether the section picker ("Hele listen" / "Sesonger") is shown — hidden the same way.</summary>
    public bool ShowSectionPicker => AreActivitiesEnabled && _singleCardInView && _childActivityEnabled;

    /// <summary>The rows of the "stjernetavlen" — the reader's own card-game plays of the selected word list, best first.</summary>
    public ObservableCollection<LeaderboardRow> LeaderboardRows { get; } = [];

    /// <summary>Whether the leaderboard has any plays to show.</summary>
    public bool HasLeaderboardRows => LeaderboardRows.Count > 0;

    /// <summary>
    /// Refills the "stjernetavlen" from the store, and repaints it —
    /// called when the list changes or the sync client delivers a game record from another device.
    /// </summary>
    private void OnGameResultsChanged()
    {
        // Notify synchronously — the record page rebuilds its list from the store, so it must not
        // open before the fresh rows are here.
        var rows = _gameResults?.Results(SelectedBook?.Id) is { Count: > 0 } results
            ? [.. PlayerStanding.Rank(results, new Player(ReaderSelection.Current?.Id))]
            : Array.Empty<LeaderboardRow>();
        // The rows are ranked before RunOnUi, so only the collection edits run on the UI
        // dispatcher. No repository or no results gives an empty board.
        RunOnUi(() =>
        {
            LeaderboardRows.Clear();
            foreach (var row in rows)
                LeaderboardRows.Add(row);
            TryOpenPendingResults();
            OnPropertyChanged(nameof(HasLeaderboardRows));
        });
    }

    /// <summary>Whether the mode can listen — a recogniser exists, calibrated at start.</summary>
    public bool CanListen => _asr is not null;

    /// <summary>The listening panel — its transport and last-spoken preview — shows only while the recogniser runs.</summary>
    public bool ShowListeningTransport => _recognizer is not null;

    /// <summary>The tones of the last finished take, one glyph per heard syllable, for the last-spoken preview.</summary>
    public ObservableCollection<string> LastSpokenToneNotes { get; } = [];

    /// <summary>
    /// Clears the last-spoken preview — the reading-circle marks and the tone-contour bars that
    /// the take's Note events left on the item — before a new take replaces them, or at stop.
    /// </summary>
    private void ClearLastSpoken()
    {
        // Nothing is reset when no item is being spoken or the index is past the end of Cards. The
        // tone notes are cleared either way.
        foreach (var syllable in CurrentSpeakIndex is { } i && i < Cards.Count ? Cards[i].Hanzi : [])
        {
            syllable.Tone = 0;
            syllable.ToneContour.Clear();
        }
        LastSpokenToneNotes.Clear();
    }

    /// <summary>
    /// Queues the listening item's take for feedback and clears the last-spoken preview, so the
    /// item returns to its neutral tint until the answer comes.
    /// </summary>
    private void EnqueueSpokenCard(ListCard card, string path, int deckIndex)
    {
        // The take is queued first, then the preview is cleared, then the item is put back to
        // neutral until its verdict arrives.
        _spokenFeedback?.EnqueueSpoken(card, path, deckIndex);
        ClearLastSpoken();
        ShowNothingHeard(card, deckIndex);
    }

    /// <summary>A card heard but no answer returned yet — keep the item visible and neutral.</summary>
    private void ShowNothingHeard(ListCard card, int deckIndex)
    {
        // Only the item at deckIndex is touched, and only while it is still the one being spoken.
        // A result for any other index is dropped.
        if (CurrentSpeakIndex is not { } i || i >= Cards.Count || i != deckIndex)
            return;
        foreach (var syllable in Cards[i].Hanzi)
        {
            syllable.HeardTone = 0;
            syllable.HeardTones = [];
        }
        Cards[i].Reaction = String.Empty;
    }

    /// <summary>Colours the listening item for its verdict — green, red or grey — without coach feedback on a word alone.</summary>
    private void ShowSpokenFeedback(ListCard card, WordListItemOutcome outcome, int deckIndex)
    {
        // Same guard as ShowNothingHeard: a verdict for an item that is no longer being spoken is
        // ignored.
        if (CurrentSpeakIndex is not { } i || i >= Cards.Count || i != deckIndex)
            return;
        // The loop stops at the shorter of the card's units and the item's syllables. A correct or
        // mostly correct verdict marks each syllable as a full hit, with confidence 1, against its
        // own unit. Any other verdict gives each syllable the heard syllable at the same position,
        // retargeted to the card's unit, or null past the end. With 3 units and 2 heard syllables,
        // the third gets null.
        for (int s = 0; s < card.Units.Count && s < Cards[i].Hanzi.Count; s++)
            Cards[i].Hanzi[s].ApplyHit(outcome.Verdict is CardVerdict.Correct or CardVerdict.MostlyCorrect
                ? new SyllableHit(card.Units[s], card.Units[s], 1d, null)
                : s < outcome.HeardSyllables.Count ? outcome.HeardSyllables[s] with { Target = card.Units[s] } : null);
        Cards[i].Reaction = String.Empty;
    }

    /// <summary>True when the last take heard anything at all — the preview shows nothing until a take has been heard once.</summary>
    private bool HasSpokenAnything => LastSpokenToneNotes.Count > 0
                                      || (CurrentSpeakIndex is { } s && s < Cards.Count
                                          && Cards[s].Hanzi.Count > 0);

    /// <summary>Stops the microphone at once — leaving the page runs this, and the stop button does too.</summary>
    private void StopListening()
    {
        // The recogniser is cancelled before the field is cleared. The null field is what turns
        // ShowListeningTransport false.
        _recognizer?.Cancel();
        _recognizer = null;
        ListeningStoppedAt();
        _tickTimer.Stop();
        // Log first, then refresh, so the stop is logged once.
        Trail.Speak("ui.user_tapped stop_listening");
        RefreshSpeakEnabled();
    }

    // ---- pinyin mode ---------------------------------------------------

    /// <summary>The pinyin options the reader picks between, shaped like the player's speech options.</summary>
    public ObservableCollection<PinyinModeOption> PinyinModes { get; } = [];

    /// <summary>The selected mode — the word list's override when it has one, otherwise the reader's setting.</summary>
    private PinyinVisibility PinyinMode => _pinyinMode
                                           ?? _pinyinSettings?.Mode ?? PinyinVisibility.Always;
    /// <summary>
    /// Tells the views pinyin availability changed. Called on a settings change and when the
    /// page loads its mode, so the pinyin panel appears without waiting for a card to select.
    /// </summary>
    private void NotifyPinyinChanged()
    {
        // A pinyin change also rebuilds the slots and the words, so their text follows the new
        // mode.
        OnPropertyChanged(nameof(HasCurrentPinyin));
        OnPropertyChanged(nameof(ShowRevealPinyin));
        OnPropertyChanged(nameof(WordsAreVisible));
        OnPropertyChanged(nameof(PinyinStatus));
        SyncSlots();
        RefreshWords();
    }

    // ---- reveal ---------------------------------------------------------

    /// <summary>Whether the current word has pinyin to show.</summary>
    public bool HasCurrentPinyin
    {
        get
        {
            var card = CurrentCard;
            // Length > 0 alone lets whitespace-only pinyin through, so the whitespace check is
            // also needed. A null card or null pinyin fails the pattern.
            return card is { Pinyin.Length: > 0 } && !string.IsNullOrWhiteSpace(card.Pinyin);
        }
    }

    /// <summary>Whether the reveal button is shown — only while the mode hides pinyin and the word's pinyin is still covered up.</summary>
    public bool ShowRevealPinyin => HasCurrentPinyin && !_pinyinRevealed && PinyinMode != PinyinVisibility.Always;

    /// <summary>Shows the current word with its pinyin for the rest of the page visit — tapping once is enough.</summary>
    [RelayCommand]
    private void RevealPinyin()
    {
        _pinyinRevealed = true;
        NotifyPinyinChanged();
    }

    // ---- composition breakdown ----------------------------------------

    /// <summary>Characters the selected item is put together from, in reading order.</summary>
    public ObservableCollection<CharacterBreakdownItem> CardBreakdown { get; } = [];

    /// <summary>
    /// Checks the component data for what the selected item is made of. Nothing to say about a
    /// character bundle with no component data, so a book without any comes back empty.
    /// </summary>
    private void RefreshCardBreakdown()
    {
        CardBreakdown.Clear();
        // Clearing first means an early return leaves the breakdown empty rather than showing the
        // previous item's.
        if (_composition is null || !ShowSingleCardControls)
            return;
        var card = CurrentCard;
        if (card is null)
            return;
        foreach (var character in HanziCharacters
                     .Read(card.Items.Select(s => s.Text)))
            CardBreakdown.Add(new CharacterBreakdownItem(character, _composition.Of(character), _pinyin));
    }

    /// <summary>Stepping to another card breaks that card down instead.</summary>
    partial void OnFlashIndexChanged(int value) => RefreshCardBreakdown();

    /// <summary>The answers to choose from in the current recall round, in the order they are shown.</summary>
    public ObservableCollection<RecallOptionVm> RecallOptions { get; } = [];

    /// <summary>Whether the recall prompt shows pinyin alongside the Chinese; it never does.</summary>
    public bool HasRecallPromptPinyin => false;

    /// <summary>True while the current round is waiting for an answer.</summary>
    public bool RecallCanAnswer => _recall is { Phase: RecallPhase.Answering };

    /// <summary>The words missed in the last round, for the review screen.</summary>
    public ObservableCollection<RecallMissedVm> RecallMissed { get; } = [];

    /// <summary>
    /// False with no run, since the null count does not match.
    /// </summary>
    public bool HasRecallSkippedNote => _recall?.MaskedCount is > 0;
    /// <summary>Whether the last round had nothing to miss — shows the "nothing at all" line instead.</summary>
    public bool RecallAllCorrect => _recall?.Phase == RecallPhase.Reviewing && _recall.Missed.Count == 0;

    /// <summary>
    /// Opens the Sig-det-igen on its own start screen — entered from the game picker.
    /// </summary>
    [RelayCommand]
    private void ShowRecall()
    {
        SetupRecall();
        // _recall is cleared after setup, so the start screen shows with no round underway.
        _recall = null;
        Mode = WordListMode.Recall;
    }

    /// <summary>Starts a round from the game's own start screen.</summary>
    [RelayCommand]
    private void StartRecall()
    {
        // On stage the recogniser is created once for the whole run and reused by each round.
        bool performing = _recallSegment?.Equals(ReaderSeat.Performance) == true;
        if (performing)
            _recognizer ??= _asr?.CreateRecognizer();
        if (PickRandomly)
            ShuffleRecallQuestions();
        // With no questions left, the call returns with Mode and the previous _recall unchanged.
        if (_recallQuestions.Count == 0)
            return;
        // Off stage, answers are spoken only when a recogniser exists and speech can run locally.
        if (!performing)
            RecallAnswerBySpeech = _recognizer is not null && CanSpeakLocally;
        // A run that continues a recall or standby segment keeps its configured settings.
        bool configuration = _recall?.Segment.Family is GameFamily.Recall or GameFamily.StandbySetup;
        // The configuration check above reads the previous run before this assignment replaces it.
        // Difficulty falls back to 30 when no difficulty is set. On stage the session gets no
        // recogniser of its own.
        _recall = new RecallSession(_recallQuestions, _recallOptionsPerQuestion, _recallAnswerBySpeech,
            _difficulty?.EffectiveDifficulty ?? 30,
            recognizer: performing ? null : _recognizer,
            autoListenWhenAnswering: performing && (_recognizer is not null || configuration),
            softMatching: RecallSoftMatching, revealDwell: _recallRevealDwell,
            revealDwellAuto: _recallRevealDwellAuto, configured: configuration);
        _telemetry?.Track(TelemetryEvents.RecallRunStarted, new Dictionary<string, string?>
        {
            ["Category"] = _recallSegment?.Category,
            ["BookId"] = SelectedBook?.Id.ToString(),
            ["Items"] = _recallCoveredItems.ToString(),
            ["OptionsPerRound"] = _recallOptionsPerQuestion.ToString(),
        });
        Mode = WordListMode.Recall;
        RecallStagePanelOpen = false;
        ShowCurrentRecallQuestion();
    }

    /// <summary>Answers the current round with the chosen answer.</summary>
    private void AnswerRecall(RecallOptionVm chosen)
    {
        // The timer stops before the phase check, so a tap that arrives outside answering still
        // stops it.
        _recallTimer.Stop();
        if (_recall is not { Phase: RecallPhase.Answering })
            return;
        // Stop anything still being said before the answer is judged.
        StopSpeaking();
        _recall.Choose(chosen);
        if (!_recall.AllCorrect)
            RecallMissed.Add(new RecallMissedVm(_recall.Missed[^1], _pinyin));
        // On stage the key is not said after a judgement.
        if (_recall.Segment.Family is GameFamily.Recall or GameFamily.StandbySetup)
            _recallYellow = false;
        RefreshRecallSpeakEnabled();
        NotifyRecallRound();
        OnPropertyChanged(nameof(RecallCanAnswer));
    }

    /// <summary>Advances to the next round, or on to the review once every round is done.</summary>
    [RelayCommand]
    private void NextRecallQuestion()
    {
        if (_recall is null)
            return;
        LogRecallHintIfOpen();
        // Next reports whether another round exists. A false result ends the run and moves to the
        // review.
        var more = _recall.Next();
        if (more)
            ShowCurrentRecallQuestion();
        else
            FinishRecall();
    }

    /// <summary>
    /// Shows the round that has just become current.
    /// </summary>
    private void ShowCurrentRecallQuestion()
    {
        _recallYellow = false;
        _recallTimer.Stop();
        RefreshRecallSpeakEnabled();
        NotifyRecallRound();
        OnPropertyChanged(nameof(RecallCanAnswer));
    }

    /// <summary>
    /// Shows the review of the last round and saves the round's score on the way — a finished
    /// round counts as a play, for the ranking.
    /// </summary>
    private void FinishRecall()
    {
        // The views are notified even when there is no run to finish.
        if (_recall is not null)
            _recallTimer.Stop();
        NotifyRecallRound();
        if (_recall is not { } finished)
            return;
        LogRecallHintIfOpen();
        // The hint panel belongs to the round; it must not stay open into the next mode.
        _recallHintOpen = false;
        int corrected = finished.Corrected;
        var candidates = RecallSaveCandidates(finished);

        // bestBefore is read before the run is recorded, so the new score is never compared with
        // itself. With no earlier scores it stays 0.
        int bestBefore = 0;
        if (candidates.Count > 0)
        {
            // The best score before this run, for the review's comparison.
            var scores = _recallResults?.Results(SelectedBook?.Id, SegmentFamily.Recall.Token) ?? [];
            bestBefore = scores.Count == 0 ? 0 : scores.Max(s => s.Score);
        }
        // The run is recorded once, here. SaveRecallRun reads _recall and returns at once without
        // it, so it has to run before _recall is cleared below.
        SaveRecallRun(RecallRunExit.Completed);
        _recallSegment = null;
        _recall = null;

        // The miss line is empty with no misses, "ét ord gik glip" for one, and "3 ord gik glip"
        // for three.
        var review = new RecallReviewMessage(
            corrected, finished.Asked, bestBefore, RecallMissed.ToList(),
            finished.Missed.Count == 0 ? string.Empty
                : finished.Missed.Count == 1 ? "ét ord gik glip" : $"{finished.Missed.Count} ord gik glip", null, _recallSegment);
        WeakReferenceMessenger.Default.Send(review with
        {
            Finding = TestGrader.ReadFinding(corrected, finished.Asked, bestBefore)
        });
        // The leaderboard shows briefly before the game's start screen returns.
        if (VisiblePageAppears is null)
        {
            Mode = WordListMode.Leaderboard;
            // The switch back is queued on the main dispatcher and applies only if the mode is
            // still Leaderboard. A mode the reader picks in between is kept.
            _ui.TryEnqueue(() =>
            {
                if (Mode == WordListMode.Leaderboard)
                    Mode = WordListMode.Recall;
            });
        }
    }

    /// <summary>Leaves the Sig-det-igen without finishing — closing the hub mid-round keeps a save.</summary>
    private void LeaveRecall()
    {
        // Nothing is saved when no round is answering, or when no word has yet been asked or
        // missed.
        if (!IsRecallRunLeftUnfinished)
            return;
        _recallTimer.Stop();
        NotifyRecallRound();
        SaveRecallRun(RecallRunExit.LeftMidway);
        _recall = null;
        RecallMissed.Clear();
    }

    /// <summary>True mid-round when closing the hub would otherwise lose the round's words.</summary>
    private bool IsRecallRunLeftUnfinished => _recall is { Phase: RecallPhase.Answering } r
                                              && (r.Asked > 0 || r.Missed.Count > 0);

    /// <summary>
    /// Leaves sig-det-igen when the app goes to the background. A partial round still counts for
    /// the ranking, so it is finished rather than lost.
    /// </summary>
    public void OnEnteredBackground()
    {
        // Only these two segment ids are handled, and only while the recall page is showing. The
        // mode goes back to the hub even when nothing was left unfinished.
        if (_recall is { Segment.Id: "sig-det-igen" or "sig-det-igen-buzz" }
            && Mode == WordListMode.Recall)
        {
            if (IsRecallRunLeftUnfinished)
                FinishRecall();
            Mode = WordListMode.Hub;
        }
    }

    /// <summary>
    /// Saves the current recall run's score, with how it ended, once it has words worth saving.
    /// </summary>
    private void SaveRecallRun(RecallRunExit exit)
    {
        // Runs of any other segment id return here without recording anything.
        if (_recall is not { Segment.Id: "sig-det-igen" or "sig-det-igen-buzz"
                             or "optagelse-vops" or "glem-mig-ikke" })
            return;
        // A run with no save candidates records nothing.
        var candidates = RecallSaveCandidates(_recall);
        if (candidates.Count == 0)
            return;
        // "sig-det-igen-buzz" is the old category id, and an unfinished run of it may still
        // meet the save path.
        _recallTimer.Stop();
        // The saved numbers are the result's own, so the leaderboard and the record agree
        // about how the round went.
        var result = new CardGameResult(SelectedBook?.Id, ReaderSelection.Current?.Id,
            _recallSegment?.Id ?? SegmentId.SayingRecall, _recall.Corrected,
            _recall.Asked, DateTimeOffset.Now, UsageFlagsOf(_recallSegment), _recallSegment?.Family ?? SegmentFamily.Recall);
        // The ending is applied to the result before it is recorded, so the saved record carries
        // how the run ended.
        _recall.Segment.Outcome.Apply(result, exit);
        _recallResults?.Record(result, _recall, StageProtocol.StudyRecice(_recallSegment), candidates);
    }

    /// <summary>True when the signed-in user may manage skipped words for everyone.</summary>
    public bool IsSkipAdmin { get; }

    /// <summary>The words skipped from the selected word list.</summary>
    public ObservableCollection<SkippedWordItem> SkippedWords { get; } = [];

    /// <summary>The proposed skips waiting for a decision.</summary>
    public ObservableCollection<SkipProposalItem> SkipProposals { get; } = [];
}
