using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Text;
using AlmeBex.Services;
using AlmeBex.Services.Voice;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives the Spelling hub (SpellingMenuPage): pops the reader's selected book and section on open,
/// lets the reader temporarily switch list/section (reader-only override), and starts one of the
/// three spelling modes against that working selection.
///
/// Defaults come from IViewSelectionMemory (it also mirrors the shared book across menus); a
/// SINGLE-SECTION book is exercised by default, so the section picker is shown only when the
/// selected book has more than one section. A book with no words (all pinyin section markers / empty)
/// disables the modes.
/// </summary>
public sealed partial class SpellingHubViewModel : ObservableObject
{
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly ISpellingSessionRepository _sessions;
    private readonly ISpellingBookRepository? _spellingBooks;
    private readonly IUserRepository _users;
    private readonly IAuthService _auth;
    private readonly IViewSelectionMemory _selectionMemory;
    private readonly ILogger<SpellingHubViewModel> _logger;
    private readonly IPinyinVisibilitySettings? _pinyinSettings;
    private readonly IPinyinService? _pinyin;
    private readonly ILanguageService _language;
    private readonly IPinyinMasteryService? _mastery;
    private readonly ISkippedWordRepository? _skipped;
    private readonly IReadAloudSettings _readAloud;
    private readonly List<ListSection> _sections = new();
    private int _loadBookGeneration;
    private SpellingListTitles _listTitles = SpellingListTitles.Empty;
    private bool _rebuildingSections;
    private int _cadenceLoadToken;

    // One VM is reused across navigations while the page is recreated on each visit (NavigationCacheMode
    // is NOT enabled), so the cross-visit skip memory must live HERE, not on the page. _skippedKeys is
    // hydrated synchronously from the persisted list at load time so the session a reader starts before
    // LoadAsync's repo round-trip returns still excludes their skipped words.
    private IReadOnlySet<string> _skippedKeys = new HashSet<string>(StringComparer.Ordinal);
    // AWAITING teacher approval, by the same key as _skippedKeys: drives the Skip crossfade on every
    // load path the page rebuild uses (book pick, date fly-out, initial load), which rebuild from these
    // VM-cached sets rather than repolling.
    private IReadOnlySet<string> _proposedKeys = new HashSet<string>(StringComparer.Ordinal);

    // Single reset signal for the current selection: a teacher POSITION (section + its roll date,
    // resumed on load) meaning fresh rolls. Only carried through when the reader typed an explicit
    // position in Settings (third-layer override); a bare memory-remembered book starts at today
    // (_hasSectionRestore false). It is sticky for the selection's lifetime: _sectionRestore holds the
    // last teacher-intended position and keeps driving day-to-day cycling after a child fast-forwards
    // past it. One signal rather than two (Section + Date) so a selection can't carry a section with no
    // date for it; cleared by user-initiated selection changes (fly-out picks / book change) but kept
    // across the page rebuild forced when word state changes (mode return / skip transition).
    private bool _hasSectionRestore;
    private int? _sectionRestore;
    private IReadOnlyDictionary<int, DateOnly> _sectionDates = new Dictionary<int, DateOnly>();

    // Tap-to-hear on roll cards: speaker affordance + the shared paragraph speaker. The page injects
    // its single per-page speaker (disposes with the page) rather than building a competing engine.
    private readonly TapToHearSpeaker _tapToHear;
    public bool CanTapToHear => _tapToHear.IsAvailable;
    public void StopSpeaking() => _tapToHear.Stop();

    /// <summary>Whether roll-card translations render at all, the Admin effective setting. Paired
    /// with CanTapToHear for the speaker-only-when-hidden rule: a reader who turns translation on
    /// reads it; turning it off (still logged in) hands eyes to ears. Guests still get no speaker.</summary>
    private bool ShowTranslation => _readAloud.ShowTranslation;

    [ObservableProperty]
    private bool _showAuthoring;
    // Admin affordance. True for a teacher (is_admin; students never side-load), ALWAYS false for a
    // student, including a "view as" pointed at one. Raises the picker families to 100 sections and
    // opens the plan-authoring fly-out. ENFORCEMENT lives in MAKE_READER's settings write policy; this
    // is the client advertising the affordance.
    public bool IsAdmin => _auth.CurrentRole == UserRole.Admin;

    // Parent-gate cadence editor rows: every section of the selected list, each showing the date it
    // is rolled. Algorithmic rows are read-only; teacher-START rows carry a date picker. REBUILT on
    // selection changes, AFTER a compose finishes (MakeDiff applies one collection at a time so the
    // list never renders half-updated). Section numbers and their date labels are data (looks-up
    // tier), but the row decoration around them is code and localizes.
    public ObservableCollection<SpellingSectionDateItem> SectionDateItems { get; } = new();

    // Per-reader override block (SettingsDialog fly-out): one row per section, assigned reader below.
    // Populated by refresh (siblings refetched since compose rewrites their rows) and by Keep All
    // (which changes the dateless set). Signout-Reset clears them.
    public ObservableCollection<SpellingReaderAssignItem> ReaderAssignItems { get; } = new();

    // Books still awaiting photo transcription, shown atop the picker so the reader can arm the page
    // camera straight from the hub (the dialog already roots there). Refreshed by LoadAsync and deleted
    // on a failed upload.
    public ObservableCollection<AwaitingPhotoItem> AwaitingPhotos { get; } = new();
    [ObservableProperty]
    private bool _hasAwaitingPhotos;

    [ObservableProperty]
    private ObservableCollection<Book> books = new();
    public ObservableCollection<SectionOption> Sections { get; } = new();
    public ObservableCollection<SpellingHubWord> Words { get; } = new();

    // Algorithmic cadence shapes (Algorithm 2, cadence.md): a skip-window worksheet drawn above the
    // start buttons, the sections ghosted before the skip sit behind a muted "Skipped" marker. Hidden
    // for teacher-plan books (no curve exists). Teacher signature: header + primary PINNED, reader
    // line clips, scroller fills (no background) + scrolls to today.
    public ObservableCollection<SpellingCadenceChip> CadenceChips { get; } = new();

    // Editable skip list of the SELECTED book's lines (own fly-out with inline undo/icon-only redo);
    // a populated list makes the list cover to set_skip_dates conformance.
    public ObservableCollection<SkippedWordItem> SkippedWords { get; } = new();
    public ObservableCollection<SkipProposalItem> SkipProposals { get; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SkippedWordsHeader))]
    private bool _hasSkippedWords;

    // NotifyPropertyChangedFor (not the partial's OnXChanged): the hand-written counts partial must
    // keep its OnXChanged(int) signature, colliding with a generated OnHasSkipProposalsChanged(bool).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SkipProposalsHeader))]
    private bool _hasSkipProposals;

    public string? SkippedWordsHeader => SpellingListTitles.WordsSkippedHeader(SkippedWords.Count);
    public string? SkipProposalsHeader => SpellingListTitles.SkipProposalsHeader(SkipProposals.Count);

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _hasList;

    [ObservableProperty]
    private bool _showEmptyState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AreModesEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowFlipFixers))]
    private Book? _selectedBook;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AreModesEnabled))]
    private SectionOption? _selectedSection;

    [ObservableProperty]
    private bool _showSectionPicker;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AreModesEnabled))]
    private bool _hasWords;

    [ObservableProperty]
    private bool _showNoWords;

    [ObservableProperty]
    private string? _nextText;

    [ObservableProperty]
    private bool _hasNext;

    [ObservableProperty]
    private bool _isListComplete;

    /// <summary>Raised when the reader picks a mode; the host page builds and navigates to the reader.</summary>
    public event EventHandler<SpellingPlayRequest>? PracticeRequested;

    /// <summary>Flip Fixers mode, fully formed: the whole unskipped book as tappable [[Zhuyin / Hanzi]]
    /// cards.</summary>
    public event EventHandler<FlipFixerRequest>? FlipFixersRequested;

    private IReadOnlySet<string>? _pinyinMastered;
    public ObservableCollection<PinyinModeOption> PinyinModes { get; } = new();

    [ObservableProperty]
    private PinyinModeOption? selectedPinyinMode;

    [ObservableProperty]
    private bool showPinyinModePicker;

    private bool _seedingPinyinMode;

    /// <summary>The language the hub shows: the open list's, else the app's.</summary>
    public string ListLanguage => SelectedBook?.Language is { Length: > 0 } language ? language : _language.EffectiveTag.Split('-')[0];

    public bool AreModesEnabled => HasWords && SelectedSection != null;
    public bool ShowFlipFixers => SelectedBook != null;

    public SpellingHubViewModel(
        IBookRepository books,
        IPageRepository pages,
        ISpellingSessionRepository sessions,
        IUserRepository users,
        IAuthService auth,
        IViewSelectionMemory selectionMemory,
        ILogger<SpellingHubViewModel> logger,
        IPinyinVisibilitySettings? pinyinSettings = null,
        IPinyinMasteryService? mastery = null,
        // Optional with default so no call site breaks: a null skipped-word repo is an inert skip list
        // (nothing hydrates, nothing filters), the disconnected/guest truth.
        ISkippedWordRepository? skipped = null,
        ILanguageService? language = null,
        ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null,
        ISpellingBookRepository? spellingBooks = null,
        IPinyinService? pinyin = null)
    {
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _spellingBooks = spellingBooks;
        _users = users;
        _auth = auth;
        _selectionMemory = selectionMemory;
        _logger = logger;
        _pinyinSettings = pinyinSettings;
        _pinyin = pinyin;
        _language = language ?? new LocalLanguageService();
        _mastery = mastery;
        _skipped = skipped;
        _readAloud = readAloud ?? new LocalReadAloudSettings();
        _tts = tts;
        _tapToHear = new TapToHearSpeaker(tts ?? new NoOpTextToSpeechService(), _readAloud);
    }
}
