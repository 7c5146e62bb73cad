using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Comprehension;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Reading;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.Appearance;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.Models;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Services;
using AlmeBex.Core.Threading;
using Velbelor.Telemetry;
using AlmeBex.Core.Text;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;
using AlmeBex.Services.Voice;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace AlmeBex.ViewModels;

public partial class ReadingViewModel : ObservableObject, IReadAloudTransport
{
    // ----- Comprehension check (post-read 自查 row) ---------------------

    private readonly IComprehensionCheckService _comprehension;
    private int _comprehensionGeneration;
    /// <summary>
    /// Readonly: the same collection instance lives as long as the view model, so anything bound to
    /// it keeps seeing updates. Its contents change, but the field never does.
    /// </summary>
    private readonly ObservableCollection<ComprehensionQuestionVm> _comprehensionQuestions = new();

    [ObservableProperty] private bool hasComprehension;
    [ObservableProperty] private bool isComprehensionLoading;
    /// <summary>
    /// Also raises CanCheckComprehension, so bindings to that property refresh when this flag
    /// flips.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanCheckComprehension))]
    [ObservableProperty] private bool comprehensionChecked;
    [ObservableProperty] private string? comprehensionScoreText;
    [ObservableProperty] private string? comprehensionMessage;
    [ObservableProperty] private string? comprehensionSkippedText;

    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly ISessionRepository _sessions;
    private readonly IBlobStorageService _blob;
    private readonly IImageCache _imageCache;
    private readonly IAudioService _audio;
    private readonly IAsrService _asr;
    private readonly ICurrentUserContext _user;
    private readonly IPageEditRequestRepository _pageEdits;
    private readonly IRecordingUploadPreparer _uploadPreparer;
    private readonly IFilePickerService _filePicker;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly IAppSettingsLauncher _appSettings;
    private readonly IListenPermissionGate _listenGate;
    private readonly IReadingActivityService _activity;
    private readonly IAppReviewPrompts _review;
    private readonly ExamplePreviewTracker _examplePreview;
    private readonly OnDeviceLanguageAvailability _languages;
    private readonly OnDeviceLanguagePrecheck _languagePrecheck;
    private readonly IConnectivity _connectivity;
    private readonly ILogger<ReadingViewModel> _logger;
    private IRecordingSession? _recordingSession;
    // The streaming Aliyun session (cloud streaming mode). Exactly one of
    // _recordingSession / _liveSession is active when recording starts.
    private ILiveAsrSession? _liveSession;
    private string? _lastAudioPath;
    private bool _lastAudioIsTemp;
    // True once a RECORDED take has been kept as the ▶ takeaway — the recording's
    // WAV stays in <Library>/Recordings (handed back never deleted). Live takes
    // clear it: only the assessed transcript is kept, no audio file exists.
    private bool _lastAudioPersisted;
    // Turns the live caption's running COUNT into the page's last line + a "pause
    // briefly" nudge (boundary detection). It never moves the page — the nudge is
    // dismissible ([Dismiss boundary]) and mode-agnostic (set from a Whole-book
    // retake too). Reset per page turn.
    private readonly PageBoundaryDetector _boundaryDetector = new();
    private CancellationTokenSource? _advanceCts;

    // True once the learner taps [Dismiss boundary] — stops the ~1s page-fit
    // re-evaluation from re-raising the nudge while they keep reading (else it
    // reappears ~1s later, since the fit re-runs every second). Turning the page
    // (a new SetPageContentAsync), a new recording, or leaving the book clears it —
    // so the nudge can recur on the next page.
    private bool _boundaryDismissed;

    // Marshals the AST (sherpa-onnx) inference off the UI thread: InferBuffered
    // is CPU-bound (it runs to completion) and a page's lines are decoded in a
    // batch, so doing them inline made the app feel frozen right after stopping
    // a recording. Cancelled when a newer analysis supersedes this page's;
    // constructed on the UI thread.
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Unlike the readonly collections here, Books is a generated property. Assigning a new
    /// collection raises PropertyChanged, so bindings switch to the new instance.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Book> books = new();
    /// <summary>
    /// Readonly like the question list, so the page list and char alignments are filled and cleared
    /// in place, and a binding made once stays valid.
    /// </summary>
    private readonly ObservableCollection<Page> _pageList = new();
    private readonly ObservableCollection<CharAlignment> _charAlignments = new();

    /// Track the selected book so WholeBookCaseView can highlight it and save an
    /// edited title in place — a definitive TwoWay could not be selected until the
    /// collection loads and drops the SelectedBook mapping.
    [ObservableProperty] private Book? selectedBook;
    [ObservableProperty] private Page? currentPage;
    [ObservableProperty] private string? currentImageUrl;
    [ObservableProperty] private string? pageImageError;
    [ObservableProperty] private bool isLoadingBooks;
    [ObservableProperty] private bool isLoadingPages;
    [ObservableProperty] private string? noPagesMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isRecording;
    [ObservableProperty] private bool isUploading;
    [ObservableProperty] private bool isTranscribing;
    [ObservableProperty] private bool isRecordingPaused;
    [ObservableProperty] private bool canPauseRecording;
    // Live transcription mode (cloud-streaming ASR). Toggled from the always-visible
    // "Live" control beside [Record]; persisted per-user in Preferences. The whole
    // recording gesture — start, stop, pause/resume — branches on this flag; the
    // manual press-to-start mechanics are unchanged in the other mode.
    [NotifyPropertyChangedFor(nameof(ShowLiveNoRecordingWarning))]
    [ObservableProperty] private bool isLiveMode;
    [ObservableProperty] private bool pendingAdvance;

    [ObservableProperty] private string? pendingAdvanceMessage;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? errorMessage;

    // Recovery for a denied ("OS-level") microphone permission: the in-app
    // "microphone is off" warning's [Show me how] opens the system Microphone
    // settings, and the app re-checks device availability when it comes to
    // the foreground — so recording starts as soon as the learner flips the
    // toggle, without a sign-out/restart. See MicPermissionRecovery.cs.
    [ObservableProperty] private bool showOpenAppSettings;

    /// <summary>
    /// Makes StartRecordingCommand re-query CanExecute whenever this changes. Without it, the
    /// Record command keeps whatever enabled state it had before the microphone state moved.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(StartRecordingCommand))]
    [ObservableProperty] private bool isMicrophoneMissing;

    // True while a language's ASR model is being created off the UI thread — the
    // one-time mobile wait on Record; eager desktops show it briefly at launch too.
    [ObservableProperty] private bool isAsrPreparing;
    /// <summary>
    /// Uses OrdinalIgnoreCase, like _asrPrepTasks below, so "zh-CN" and "zh-cn" count as one model.
    /// Both collections must keep the same comparer, or a key could be ready in one and unknown in
    /// the other.
    /// </summary>
    private readonly HashSet<string> _asrReadyModels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A Dictionary holds at most one Task per key, so a second request for a model already being
    /// prepared finds the existing Task instead of adding another.
    /// </summary>
    private readonly Dictionary<string, Task> _asrPrepTasks = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] private string? transcriptText;
    [ObservableProperty] private double overallScorePct;
    [ObservableProperty] private bool hasResult;

    [ObservableProperty] private bool showSuggestDialog;
    [ObservableProperty] private string? suggestProposedText;
    [ObservableProperty] private string? suggestReason;

    // Newest-wins queue for page transitions: a quick nav doubles while
    // LoadBooks is in flight (the audit's "double SetPageContent"); the loser
    // gets its CancellationToken flipped and stops touching UI / the player.
    private readonly LatestOnlyLoad _pageLoads = new();

    // Study-time measurement (see ScreenUsageTimer): the Practice screen and a
    // live Test are tracked separately (so practice time can't pad the test
    // figure), and each task is split by how study time is to be measured —
    // "compute" (pure on-device work: decoding, alignment, scoring) vs
    // "include_wait" (the learner mid-task, recording or playing audio). Started
    // on the boundary to that activity and stopped on the other side. ([Experiment]
    // Whole-book is not tracked here — it isn't a supervised Practice.)
    private readonly ScreenUsageTimer _practiceTask = new();   // screen "Practice"
    private readonly ScreenUsageTimer _testTask = new();       // screen "Test" (Echo or Score)
    private string _testTaskMode = StudyTask.ModeCompute; // include_wait while recording/speaking
    /// <summary>
    /// Setting the summary also raises HasEchoReadSummary, so a view bound to that flag shows or
    /// hides along with the text.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasEchoReadSummary))]
    [ObservableProperty] private string? echoReadSummary;
    private BookReportRequest? _echoReportRequest;
    /// <summary>
    /// HasEchoAidHint depends on both the aid toggles and the aid texts, so all four fields raise
    /// it. Each one also raises the matching HasEchoPinyin or HasEchoEnglish.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasEchoPinyin))]
    [NotifyPropertyChangedFor(nameof(HasEchoAidHint))]
    [ObservableProperty] private bool showPinyinAid;
    [NotifyPropertyChangedFor(nameof(HasEchoEnglish))]
    [NotifyPropertyChangedFor(nameof(HasEchoAidHint))]
    [ObservableProperty] private bool showEnglishAid;
    [NotifyPropertyChangedFor(nameof(HasEchoPinyin))]
    [NotifyPropertyChangedFor(nameof(HasEchoAidHint))]
    [ObservableProperty] private string? echoPinyin;
    [NotifyPropertyChangedFor(nameof(HasEchoEnglish))]
    [NotifyPropertyChangedFor(nameof(HasEchoAidHint))]
    [ObservableProperty] private string? echoEnglish;
    private string? _echoSegmentText; // the original Text of the segment being re-drawn

    // Live input-level monitor while recording (cloud-streaming mode only): a
    // rolling ~3s strip of mic level bars in the right rail, plus a "hearing sound"
    // signal while speaking and an escalating warning after ~5s of sustained
    // capture silence. WASAPI path only — Android's capture stream reports the
    // level as unavailable, which reads as a steady flat line.
    public const int InputLevelBarCount = 60; // ~3 s at the 50 ms poll
    /// <summary>
    /// Sized by InputLevelBarCount so the meter's history matches the bar strip: 60 bars at the 50
    /// ms poll is 60 × 50 ms = 3 s of level history.
    /// </summary>
    private readonly InputLevelMeter _levelMeter = new(InputLevelBarCount);
    private DispatcherQueueTimer? _levelTimer;
    private readonly ObservableCollection<InputLevelBar> _inputLevelBars = new();
    /// <summary>
    /// The three Show* properties are driven by these flags, and each flag names every one it
    /// feeds. A new input to ShowHearingSound, ShowNoSoundWarning or ShowCaptureLostWarning needs
    /// its own NotifyPropertyChangedFor, or the bound view keeps its old state.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowHearingSound))]
    [NotifyPropertyChangedFor(nameof(ShowNoSoundWarning))]
    [NotifyPropertyChangedFor(nameof(ShowCaptureLostWarning))]
    [ObservableProperty] private bool showInputLevel;
    [NotifyPropertyChangedFor(nameof(ShowHearingSound))]
    [ObservableProperty] private bool isHearingSound;
    [NotifyPropertyChangedFor(nameof(ShowNoSoundWarning))]
    [NotifyPropertyChangedFor(nameof(ShowCaptureLostWarning))]
    [ObservableProperty] private bool noSoundDetected;
    [NotifyPropertyChangedFor(nameof(ShowCaptureLostWarning))]
    [NotifyPropertyChangedFor(nameof(ShowNoSoundWarning))]
    [ObservableProperty] private bool captureLost;
    private ITextToSpeechService _tts;
    private readonly IReadAloudSettings _readAloud;
    private readonly IPinyinService _pinyin;
    // Click-to-look-up dictionary — injected, NOT `new`'d: an offline ICedictService
    // can hand us a handle that only "is loaded" once App primes it, and a fresh
    // instance here would read as "no data" every time (the word dialog's bug).
    private readonly ICedictService _cedict;
    private ReadAloudPlayer? _player;
    // ReadAloudVoices.EnsureLoaded isn't safe to call concurrently (its first call
    // does a multi-await enumeration); guard it behind a flag.
    private bool _voicesLoaded;
    // Vertical-line practice: while the mic is live, switched pages are marked as
    // practiced (skipping the Echo teleprompter, and swipe Read-Aloud auditions
    // unless Echo's Prompt/Play-and-reveal prompt is on) so the learner gets a
    // silent prompt in Practice. Set in StartRecordingAsync.
    private bool _practiceRecording;

    // ----- Read-aloud-the-whole-book state (ReadBook user action) ---------
    // The index of the page the read-aloud loop is currently playing on, so
    // it can resume from where it left off after Stop/Pause/Navigate.
    private int _readingPageIndex;
    // The Page the Read loop is playing — independent of CurrentPage (the distraction-free
    // fullscreen view drives its own current page), so the teleprompter tracks the READER's
    // page even when they page around while listening. Falls back to CurrentPage in the app.
    private Page? _readLoopPage;
    // A Page the learner picked in fullscreen mode to resume reading from (nav's teleprompter
    // fast-forward). Consumed once per read-all by ReadAsync and CAS-cleared — so a coincident
    // Stop/Back path can't ALSO consume it and start a second read-all from the same page
    // (the double-speaking race). Reset per book.
    private int? _readJumpTo;
    // ----- Echo mode (pause-gap-echo reading) -----
    // Ships OFF: the default reading mode must not be broken by an unfinished experiment,
    // so Echo never turns on for a fresh install — the learner switches it on (it persists).
    [NotifyPropertyChangedFor(nameof(ShowEchoSettingsInPanel))]
    [NotifyPropertyChangedFor(nameof(ShowLiveNoRecordingWarning))]
    [NotifyPropertyChangedFor(nameof(LiveModeLosesRecording))]
    [NotifyPropertyChangedFor(nameof(CanToggleLiveMode))]
    [NotifyPropertyChangedFor(nameof(CanUseLiveMode))]
    [NotifyPropertyChangedFor(nameof(ShowEchoSettings))]
    [NotifyPropertyChangedFor(nameof(IsEchoInForce))]
    [NotifyPropertyChangedFor(nameof(IsEchoRead))]
    [NotifyPropertyChangedFor(nameof(IsWholeBook))]
    [NotifyPropertyChangedFor(nameof(IsScoring))]
    [NotifyPropertyChangedFor(nameof(IsPractice))]
    [ObservableProperty] private ReadingMode mode;
    private readonly ObservableCollection<ReadingChar> _readingChars = new();
    // The two Echo passes' plans (set in ReadAsync while the mode is on).
    private EchoPass? _echoPass;
    private bool _echoRunActive; // a Read-Aloud run is in progress (vs one-shot / page-auto-turn)
    [ObservableProperty] private bool isReading;
    /// <summary>
    /// Also raises IsPreparing and PlayPauseLabel, so the play/pause label follows every pause and
    /// resume.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsPreparing))]
    [NotifyPropertyChangedFor(nameof(PlayPauseLabel))]
    [ObservableProperty] private bool isPaused;
    [ObservableProperty] private double bookProgress;
    [ObservableProperty] private string? readingPositionText;
    [ObservableProperty] private double pageProgress;
    // ----- Voice selection + status hints -------------------------------
    // What the playback path resolves for the (default) display family — the
    // natural zh-CN voice ("" = use the OS default). Recomputed when the voice
    // list loads; read by the off-UI playback path; refreshed when a voice
    // becomes selectable in Preferences. Tiny benign cross-thread race
    // (off-UI read vs UI write of a field).
    private string _resolvedVoiceId = "";

    [ObservableProperty] private bool noChineseVoice;
    [ObservableProperty] private bool voiceUnavailableOffline;
    [ObservableProperty] private bool showMoreVoicesHint;

    private readonly ObservableCollection<string> _speedOptions = new();
    // Index into ReadAlong.Speeds; 1 === 1.00x.
    [ObservableProperty] private int speedIndex;
    [ObservableProperty] private bool loopEnabled;

    // --- Echo mode (pause-gap-echo reading) ---
    // Its own setting, INDEPENDENT of [Practice] (which Echo only clones): the two
    // Echo passes — read-along audio + gaps, then; the learner's mic + graded result,
    // then. Runs ONLY when the user invokes Read aloud in Echo mode; [Practice] runs
    // as-is (button surfaces unchanged). Read Book never rings it.
    // Ships OFF (no `= true`): see the note on Mode above — the default reading
    // mode must never change by accident.
    [NotifyPropertyChangedFor(nameof(IsEchoInForce))]
    [NotifyPropertyChangedFor(nameof(ShowEchoSettings))]
    [NotifyPropertyChangedFor(nameof(ShowEchoSettingsInPanel))]
    [ObservableProperty] private bool echoEnabled;
    // The pause after each segment, in seconds (0.0–5.0) — its own control next
    // to Speed, in advance-style tools.
    [NotifyPropertyChangedFor(nameof(EchoGapText))]
    [ObservableProperty] private double echoGapSeconds;
    private readonly ObservableCollection<string> _echoUnitOptions = new();
    // 0 = sentence units, 1 = clause units.
    [ObservableProperty] private int echoUnitIndex;
    // The highlight style while Follow is on — an independent lane from Speed/Gap.
    // Index 0 = Characters (the spoken character) · 1 = Characters + Words (its whole word too).
    private readonly ObservableCollection<string> _karaokeModeOptions = new();
    [ObservableProperty] private int karaokeModeIndex;  // 0 = Characters · 1 = Characters + Words
    private bool? _karaokeBeforeEcho;                  // Follow prior to the most recent Echo-driven hold; null when not restoring
    // ----- Selection / copy ----------------------
    private int _selAnchor;      // one end of the live drag/shift range (char index)
    private bool _rangeOpen;     // true while anchored — the next sweep inside extends from here
    /// <summary>
    /// Raises HasReadingSelection on each change, so controls bound to it follow the selection
    /// text.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasReadingSelection))]
    [ObservableProperty] private string? readingSelection;
    [ObservableProperty] private bool isPracticeResult;
    [ObservableProperty] private string? practiceMessage;
    [ObservableProperty] private string? practiceEmoji;
    private readonly ObservableCollection<ReportLineVm> _reportLines = new();
    [ObservableProperty] private bool hasReport;
    [ObservableProperty] private string? overallEmoji;
    [ObservableProperty] private string? overallMessage;
    private IPlaybackSession? _linePlayback;
    private CancellationTokenSource? _linePlaybackCts;
    private readonly IAudioDecoder _decoder;
    private readonly MandarinToneAnalyzer _toneAnalyzer;

    // ----- Reading level / text size --------
    private IReadingAppearanceSettings _appearance;
    /// <summary>
    /// Fixed at five entries, in ascending order from Beginner to Professional. Each row's first
    /// number rises with the level, and the other two are equal and about half of it (for example
    /// 33, 17, 17).
    /// </summary>
    private readonly IReadOnlyList<ReadingLevelOption> _readingLevels = new[]
    {
        new ReadingLevelOption("Beginner", 24, 12, 12),
        new ReadingLevelOption("Novice", 28, 14, 14),
        new ReadingLevelOption("Intermediate", 33, 17, 17),
        new ReadingLevelOption("High", 46, 23, 23),
        new ReadingLevelOption("Professional", 53, 26, 26),
    };
    [ObservableProperty] private ReadingLevelOption selectedReadingLevel;
    [ObservableProperty] private double chineseFontSize;
    [ObservableProperty] private double pinyinAidFontSize;
    [ObservableProperty] private double englishAidFontSize;
    private bool _suppressLevelWrite;

    // ----- Unfinished (crashed) recording recovery ----------------------

    /// <summary>A crash-orphaned recording sits in the LastTake slot awaiting the
    /// learner. Offer it as the READ transcript:
    /// rebuild from the manifest, transcribe remotely off the UI thread, and
    /// adopt the take exactly like a normal recording pass.</summary>
    private readonly IUnfinishedRecordingStore _recordings;
    private UnfinishedRecording? _unfinished;
    [ObservableProperty] private bool hasUnfinishedRecording;
    [ObservableProperty] private string? unfinishedRecordingMessage;

    // ----- Whole-book reading (cloud whole-book page auto-save) ----------

    private readonly IWholeBookReadingSaver _wholeBookSaver;
    private readonly IAuthService _auth;
    private readonly IReadingAnalysisRegistry _analyses;
    private string? _wholeBookAudioPath;
    private bool _wholeBookAudioIsTemp;
    // Acknowledged pages do not become reviewed until the bounded turn-flap window closes.
    private bool _wholeBookSavedAnyPage;
    /// <summary>
    /// Nullable so "no turn recorded" stays distinct from every page number, including 0.
    /// </summary>
    private int? _wholeBookTurnedFromPage;
    private int? _wholeBookTurnedToPage;
    /// <summary>
    /// Starts as an empty set rather than null, so a membership test before any run has filled it
    /// finds no pages to skip.
    /// </summary>
    private IReadOnlySet<int> _wholeBookSkipPages = new HashSet<int>();
    private bool _wholeBookStoppedEarly;
    /// <summary>
    /// Like the skip set, these start empty rather than null, so lookups and counts work before the
    /// first whole-book save.
    /// </summary>
    private IReadOnlyList<int> _wholeBookSavedPageNumbers = Array.Empty<int>();
    private IReadOnlyDictionary<int, double> _wholeBookEarlierScores = new Dictionary<int, double>();
    // Whole-book logical read-attempt tally (see WholeBookTakeTally / [Whole-book]).
    private WholeBookTakeTally? _wholeBookTally;
    // When this book run was started — the anchor for [Whole-book] analysis. Only a
    // result saved at or after it belongs to the run: a run saves nothing if the
    // learner stops before anything scores, so without the anchor a later run could
    // pick up an earlier run's result.
    private DateTimeOffset? _wholeBookTakeStartedAt;
    // Advance pressed during a turn retarget only the page after this transcript's end.
    private string? _wholeBookRetryNoMatch;
    // No-match: the transcript matched NO page span, so it has nothing to keep and
    // scores nothing. It is what the diagnostic export packages — the only evidence
    // of how thin the capture was. (The save path names roughly 180 characters in its
    // outcome display; that was the whole sample.) Cleared by a matched take.
    private string? _wholeBookNoMatch;

    private CachedTranscript? _wholeBookRetryTranscript;
    private CachedTranscript? _wholeBookTranscript;
    private bool _wholeBookTranscriptDecided;
    private bool _wholeBookRunCompleted;
    private string? _wholeBookReportTitle;

    /// <summary>True while pages are being saved; disables the buttons.</summary>
    [ObservableProperty] private bool isSavingWholeBook;
    /// <summary>Overall save progress 0–100, bound to the progress ring.</summary>
    [ObservableProperty] private double wholeBookSavePercent;
    /// <summary>The headline message shown while saving / after it finishes.</summary>
    [ObservableProperty] private string? wholeBookSaveMessage;
    private readonly ObservableCollection<WholeBookPageRow> _wholeBookPageRows = new();
    [ObservableProperty] private bool hasWholeBookReport;
    [ObservableProperty] private string? wholeBookHeadline;
    [ObservableProperty] private string? wholeBookSummary;
    [ObservableProperty] private string? wholeBookCaution;
    [ObservableProperty] private string? wholeBookProblem;
    [ObservableProperty] private bool canOpenWholeBookReport;

    /// <summary>True while background whole-AST analysis runs after a whole-book or
    /// single-pass page. While it runs, the inline [Whole-book] report is suppressed
    /// (the passes would otherwise interleave) and <see cref="BackgroundAnalysisMessage"/>
    /// shows; the [Whole-book] report is the destination.</summary>
    [ObservableProperty] private bool hasBackgroundAnalysis;
    /// <summary>The transient status line while background analysis runs.</summary>
    [ObservableProperty] private string? backgroundAnalysisMessage;
}
