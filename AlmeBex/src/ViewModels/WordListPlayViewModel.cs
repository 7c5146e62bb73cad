using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core;
using AlmeBex.Core.Analytics;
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

/// <summary>Plays a word list: flash cards, the card game, the read-aloud test, the recall review and the leaderboard.</summary>
public partial class WordListPlayViewModel : ObservableObject
{
    // --- Card game (hand-pick the heard word) ---------------------------
    CardGameEngine? _engine;
    /// <summary>
    /// Created stopped, so it counts only between Start and Stop. It is a separate instance from
    /// the test's _testClock.
    /// </summary>
    readonly Stopwatch _gameClock = new();
    CancellationTokenSource? _cardCts;

    /// <summary>Index of the card currently being spoken; <c>-1</c> when idle.</summary>

    int _activeSlot = -1;
    private bool _cardBusy;
    /// <summary>
    /// Kept apart from the test's _scoreChain, so card-game scores and read-aloud scores never link
    /// into each other's sequence.
    /// </summary>
    readonly SequentialScoreChain _gameScoreChain = new();
    int _reactionGeneration;
    readonly List<WordListItemOutcome> _gameOutcomes = [];
    /// <summary>
    /// Nullable and replaceable for each game. The test's _testClip, by contrast, is created once
    /// with the view model.
    /// </summary>
    SpokenClipBuilder? _gameClip;


    /// <summary>
    /// Every property that reads GameState must be listed here. A derived flag left off this list
    /// will not refresh in the view when the state changes.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsGameInProgress)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsGameComplete)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsScoringBusy)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsScoring)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsAwaitingPick)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsGamePreparing)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsGameNotStarted)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsListening))]
    private CardGameState gameState = CardGameState.NotStarted;

    /// <summary>
    /// Starts at 5. SecondsPerCardText is notified on every change, so its text always matches this
    /// value.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(SecondsPerCardText))]
    private int secondsPerCard = 5;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int secondsRemaining;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string activeCardText = "";

    /// <summary>
    /// GameScore, GameMaxScore and CardsPlayed each notify GameProgressText, so the progress line
    /// updates whichever of the three changes.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(GameProgressText))]
    private int gameScore;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(GameProgressText))]
    private int gameMaxScore;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(GameProgressText))]
    private int cardsPlayed;

    /// <summary>
    /// IsScoringBusy is notified from here as well as from GameState, so it refreshes when either
    /// value changes.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsScoringBusy))]
    private bool showReaction;
    /// <summary>
    /// Starts as an empty string rather than null, as do the lines below it, so bound text never
    /// receives null.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string reactionEmoji = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string reactionText = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string finalScoreText = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string finalMedalEmoji = "";

    /// <summary>
    /// Readonly, so each service can be assigned only at its declaration or in a constructor. Each
    /// one stays fixed for the view model's lifetime.
    /// </summary>
    readonly IBookRepository _books;
    readonly IPageRepository _pages;
    readonly IAuthService _auth;
    readonly IUserRepository _users;
    readonly IAudioService _audio;
    readonly IListenPermissionGate _listenGate;
    readonly IAsrService _asr;
    readonly IVelbelorTelemetry _telemetry;
    readonly ILogger<WordListPlayViewModel> _logger;
    readonly ITextToSpeechService _tts;
    readonly IReadAloudSpeaker _speaker;
    readonly IReadAloudSettings _readAloud;
    readonly IPinyinService _pinyin;
    readonly IAudioDecoder _decoder;
    readonly IGameResultRepository _gameResults;
    readonly IReadingActivityService _activity;
    readonly IGameAudioService _gameAudio;
    readonly IFlashcardSessionRepository _flashcardSessions;
    readonly ISessionRepository _sessions;
    readonly IWordListTestRepository _wordListTests;
    readonly IRecordingUploadPreparer _uploadPreparer;
    readonly IPinyinVisibilitySettings _pinyinSettings;
    readonly IPinyinMasteryService _mastery;
    readonly ICharacterCompositionService _composition;
    readonly ISkippedWordRepository _skipped;
    readonly IRecallCheckRepository _recallChecks;
    readonly IAppReviewPrompts _review;
    readonly IViewSelectionMemory _selectionMemory;
    /// <summary>
    /// WinUI expects bound properties and collections to change on the UI thread. This queue is the
    /// way back to that thread from background work.
    /// </summary>
    readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    // The deck always lives in memory for the whole screen; switching modes only
    // changes which pane is rendered, so nothing is reset when flipping between them.
    readonly List<ListCard> _cards = [];
    /// <summary>Section boundaries from the word list being played.</summary>
    readonly List<ListSection> _sections = [];

    /// <summary>Which activity is on screen; the chooser renders when <c>Hub</c>. Notifies the members that re-bind per mode.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsFlashCards)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsCardGame)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTest)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsRecall)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsLeaderboard)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowItemTranslation)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowHubWords)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsHub))]
    private WordListMode mode = WordListMode.Hub;

    readonly ScreenUsageTimer _flashTask = new(); // the flash-card task's lifetime

    /// <summary>The signed-in user's active lists, shown on the landing page.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private ObservableCollection<Book> listBooks = [];

    /// <summary>
    /// Changing the list refreshes the flags that depend on it. CardCount notifies an overlapping
    /// set, so a flag that reads both must appear in both lists, as HasPlayableDeck and
    /// ShowNoCardsHint do.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasPlayableDeck)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasSelection)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowSkipManagement)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowNoCardsHint)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowHubWords)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CanStartWritePractice)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowAllSkippedHint))]
    private Book? selectedBook;

    /// <summary>
    /// Besides the derived flags, this refreshes the can-execute gates of the shuffle, reveal and
    /// listen commands, so those buttons follow the card count.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CanStartGame)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CanStartTest)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(TestProgressText)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowAllSkippedHint)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasCards)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasPlayableDeck)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowNoCardsHint)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowHubWords)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CanStartWritePractice)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ShuffleFlashCardsCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ToggleRevealCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ListenFlashCardCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowWriteActivity)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(AreActivitiesEnabled))]
    private int cardCount;

    /// <summary>
    /// IsNotBusy and the two hint flags refresh whenever this changes.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsNotBusy)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowAllSkippedHint)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowNoCardsHint))]
    private bool isBusy;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string statusMessage = "";
    /// <summary>
    /// Nullable, unlike StatusMessage, which starts empty.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? errorMessage;

    /// <summary><c>true</c> when the user has no lists at all.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasLists))]
    private bool hasNoLists;

    /// <summary>The sections of the open list, for the practice-mode picker.</summary>
    public ObservableCollection<SectionOption> SectionOptions { get; } = [];
    /// <summary>Which practice scope is chosen.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private SectionOption selectedSection = null!;
    /// <summary>True when the open list has real sections.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowSectionPicker))]
    private bool listHasSections;
    /// <summary>True while section options are rebuilding.</summary>
    bool _rebuildingSections;
    /// <summary>True when the first section should be selected once the open list's sections are known.</summary>
    bool _pendingSelectFirstSection;

    /// <summary>True once <see cref="NormalizeSection"/> has run for the selected list.</summary>
    bool _pendingHasSection;
    /// <summary>
    /// Nullable so that "nothing pending" can be told apart from section 0, which is a real index.
    /// </summary>
    int? _pendingSectionIndex;
    /// <summary>Section to restore from one-shot navigation memory.</summary>
    AlmeBex.Core.Navigation.WordListPlaySelection? _restore;
    /// <summary>True once <see cref="_restore"/> has been applied.</summary>
    bool _restoreRecalled;

    private string? _resolvedVoiceId;
    private bool _voicesLoaded;

    /// <summary>A one-shot read-out; cancelled when another starts. Null when idle.</summary>
    CancellationTokenSource? _speakCts;

    /// <summary>The flashcard deck in play order (the shuffled order while shuffle is on). Empty until the cards load.</summary>
    readonly List<ListCard> _flashCards = [];

    /// <summary>Drives the play-all loop; cancelled when the user stops the session. Null when idle.</summary>
    CancellationTokenSource? _playAllCts;

    /// <summary>Zero-based position in <see cref="_flashCards"/> (the shuffled order while shuffle is on).</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowSkipWordAsk)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CurrentCardSkipPending)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(NextFlashCardCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(PreviousFlashCardCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(FlashPositionText)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CurrentCardPinyin)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CurrentCardEnglish)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CurrentCardText)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasCurrentEnglish)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasCurrentPinyin))]
    private int flashIndex;

    /// <summary>Whether the current card's English is shown.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasCurrentEnglish))]
    private bool showEnglish;

    /// <summary>Wrap around past either end instead of stopping at a fixed deck length.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool loop;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool echoMode;

    /// <summary>A fixed number of cards to play instead of the whole deck. Stored as the slider's value.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(RepeatCardCountText))]
    private double repeatCardCount;

    /// <summary>Seconds of silence between cards. Slider value, so fractional.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(GapSecondsText))]
    private double gapSeconds;

    /// <summary>True while the flash-card run is playing. Notifies the bar's Play/Pause/Stop buttons to refresh their gates.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsNotPlayingAll)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(PlayFlashCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(PauseFlashCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(StopFlashCommand))]
    private bool isPlayingAll;

    /// <summary>The flash-card run has been paused but its session is still alive.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(PauseFlashCommand)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(PlayFlashCommand))]
    private bool isFlashPaused;

    /// <summary>True while the flash-card screen is active.</summary>
    bool _flashViewOpen;
    /// <summary>The per-launch flash-card capture.</summary>
    readonly FlashcardSessionCapture _flashCapture = new();

    /// <summary>The words shown as tappable buttons on the Words page.</summary>
    public ObservableCollection<SpellingHubWord> SpellingHubWords { get; } = [];

    /// <summary>Speaks one spelling word when its hub button is tapped.</summary>
    TapToHearSpeaker _tapToHear = null!;

    /// <summary>Raised to ask the host to open the spelling activity.</summary>
    public event EventHandler<SpellingPlayRequest>? SpellingPlayRequested;


    /// <summary>Shows a "no scores yet" line over the empty leaderboard.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasLeaderboardRows))]
    private bool leaderboardEmpty;

    /// <summary>True while the board is fetching, so the screen can show a spinner instead of the empty line.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool leaderboardBusy;

    SpokenRun? _spokenRun;
    IRecordingSession? _cardRecording;
    string? _cardRecordingPath;
    ListCard? _cardBeingSaid;
    CancellationTokenSource? _cardWindowCts;
    /// <summary>
    /// Starts with one free slot and allows at most one, so only one caller holds it at a time. The
    /// first wait passes at once, and later waits queue until a release.
    /// </summary>
    readonly SemaphoreSlim _captureGate = new(1, 1);

    /// <summary>
    /// Also refreshes the pause command's gate, so pausing follows listen-to-me as well as the
    /// playing and paused flags.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowListeningTransport)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowFlashPause)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(PauseFlashCommand))]
    private bool listenToMe;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isCardListening;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool hasLastSpoken;

    /// <summary>The current listen-to-me word.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string lastSpokenWord = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isCheckingLastSpoken;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string lastSpokenEmoji = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string lastSpokenHeard = "";

    /// <summary>Show the heard text only when the transcript genuinely differs from the word.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool hasLastSpokenHeard;


    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool hasLastSpokenToneNotes;
    /// <summary>
    /// Null means no word is held. It cannot be 0 for this, because 0 is a valid position.
    /// </summary>
    int? _lastSpokenIndex;

    /// <summary>
    /// Refreshes the try-again command's gate, so the button's enabled state follows this flag.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(TrySpokenAgainCommand))]
    private bool canTrySpokenAgain;
    bool _listeningReady;

    /// <summary>
    /// Replaceable rather than readonly, so a loaded set can be swapped in whole. The ignore-case
    /// comparer belongs to this starting instance only; a replacement keeps whatever comparer it
    /// was built with. Until one is assigned, every mastery lookup finds nothing.
    /// </summary>
    IReadOnlySet<string> _pinyinMastered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Readonly and filled in place with a case-insensitive comparer, so two keys that differ only
    /// in letter case count as one reveal.
    /// </summary>
    readonly HashSet<string> _pinyinRevealedWords = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The pinyin reveal levels, with their titles and tips.</summary>
    public ObservableCollection<PinyinModeOption> PinyinModeOptions { get; } = [];

    /// <summary>
    /// Null when no mode is chosen. ShowRevealPinyin and HasCurrentPinyin refresh with it.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowRevealPinyin)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasCurrentPinyin))]
    private PinyinModeOption? selectedPinyinMode;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool showPinyinModePicker;
    bool _seedingPinyinMode;

    /// <summary>The breakdown lines for the current word — one per part found; empty when none resolve.</summary>
    public ObservableCollection<CharacterBreakdownItem> CardBreakdownItems { get; } = [];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool showCardBreakdown;

    /// <summary>True while the breakdown sheet is open.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool isCardBreakdownOpen;

    /// <summary>An in-progress guess-the-word review over the list's difficult words; null while idle.</summary>
    RecallRun? _recallRun;
    /// <summary>
    /// Reads as default(DateTimeOffset) until it is assigned.
    /// </summary>
    DateTimeOffset _recallStartedAt;
    /// <summary>Save policy of the in-flight recall run.</summary>
    RecallRunSavePolicy _recallSave;
    /// <summary>
    /// Empty until a recall run assigns it.
    /// </summary>
    string _recallLanguage = "";


    /// <summary>The prompt's middle line. Empty when idle.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string recallPrompt = "";

    /// <summary>Pinyin over the prompted word; empty otherwise.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasRecallPromptPinyin))]
    private string recallPromptPinyin = "";

    /// <summary>"Question n of N" line; empty when idle.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string recallProgress = "";

    /// <summary>True once the current question is answered — the buttons lock and the reveal shows.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(RecallCanAnswer))]
    private bool recallAnswerRevealed;

    /// <summary>True once the review is over and results can show.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(RecallCanAnswer)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(RecallAllCorrect))]
    private bool recallIsComplete;

    /// <summary>True when the review found nothing the learner could be asked.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(RecallAllCorrect))]
    private bool recallHasNothingToAsk;

    /// <summary>"You got n of N right" once complete; empty while the run is in progress.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string recallScoreLine = "";

    /// <summary>What was left out of the review and why.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasRecallSkippedNote))]
    private string recallSkippedNote = "";



    /// <summary>All of the list's skipped-word keys (this user); cards with a key in here show a Skipped badge. Empty until loaded.</summary>
    IReadOnlySet<string> _skippedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Keys sitting in the proposal queue.</summary>
    IReadOnlySet<string> _proposedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The flat skipped-word list backing the management rows; empty until loaded.</summary>
    IReadOnlyList<SkippedWordEntry> _allSkippedEntries = [];

    /// <summary>All of the open list's skipped words for this user, for management.</summary>
    public ObservableCollection<SkippedWordItem> SkippedWordItems { get; } = [];

    /// <summary>Rescue proposals for the open list.</summary>
    public ObservableCollection<SkipProposalItem> SkipProposalItems { get; } = [];

    /// <summary>True when the open list has any skipped words — drives the management block.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowSkipManagement)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(SkippedWordsHeader)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowNoCardsHint)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowAllSkippedHint))]
    private bool hasSkippedWords;

    /// <summary>True while there are pending rescue proposals on the open list.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowSkipManagement)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(SkipProposalsHeader))]
    private bool hasSkipProposals;
    /// <summary>
    /// A separate list from _cards and _flashCards, so reordering the flash-card deck does not
    /// reorder the test's items.
    /// </summary>
    readonly List<ListCard> _testItems = [];
    readonly List<CharAlignment> _testAlignments = [];
    CancellationTokenSource? _testRecordCts;
    bool _testBusy;
    /// <summary>
    /// Volatile, so a cancel set on one thread is read fresh by the test loop on another without a
    /// lock. It gives no atomic read-and-update, so only plain sets and reads of it are covered.
    /// </summary>
    volatile bool _testCancelled;
    /// <summary>
    /// Volatile for the same reason as the cancel flag, so a pause request is seen across threads.
    /// It likewise gives no atomic read-and-update.
    /// </summary>
    volatile bool _testPauseRequested;
    Task? _testLoop;
    /// <summary>Chain each finished item score with the previous one.</summary>
    readonly SequentialScoreChain _scoreChain = new();
    readonly List<TestItemResult> _pendingResults = [];
    readonly List<PreparedTestItem> _preparedItems = [];
    readonly SpokenClipBuilder _testClip = new();
    /// <summary>
    /// Created stopped, like _gameClock. The two are separate instances, so the game and the test
    /// never share a reading.
    /// </summary>
    readonly Stopwatch _testClock = new();
    /// <summary>
    /// Nullable so that "no run started" stays distinct from a real start time.
    /// </summary>
    DateTimeOffset? _testStartedAt;

    /// <summary>Which face the cards-test pane shows.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTestNotStarted)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTestPreparing)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTestReading)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTestScoring)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTestComplete)),
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsTestRunning))]
    private WordListTestState testState = WordListTestState.NotStarted;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isTestRecording;

    /// <summary>True while the run is paused.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isTestPaused;

    /// <summary>Warning shown when the test heard nothing.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasTestNothingHeard))]
    private string testNothingHeardText = "";

    /// <summary>0-based index of the item shown as the prompt right now (the one to read).</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty,
     CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(TestProgressText))]
    private int testItemIndex;

    /// <summary>The word to read aloud.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testCurrentText = "";
    /// <summary>
    /// The empty defaults keep the test's prompt and result bindings non-null before the first item
    /// is shown.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testCurrentPinyin = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testCurrentEnglish = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testCheckingText = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testResultMark = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testResultAccuracy = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string testResultMedal = "";
    /// <summary>
    /// Get-only like Slots, so results are changed in place rather than by swapping the collection.
    /// </summary>
    public ObservableCollection<TestItemResult> TestResultItems { get; } = [];

    /// <summary>Scores this list's test produced, oldest first, for the trend row on the ready screen.</summary>
    public ObservableCollection<TestTrendPoint> TestTrend { get; } = [];

    /// <summary>True once the list has a run to trend.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool hasTestTrend;
}
