/*
 * Holds the state behind a cloud book editor: the book's original and translated details, its
 * ordered page list and selected page, an import dialog, a reading grade and a read-aloud player
 * strip. Most state lives in toolkit-generated observable properties whose attributes re-raise
 * dependent computed properties and re-query command availability when they change, so the view
 * updates without hand-written notification code. Content type and language are plain indexes into
 * fixed option lists, and several computed flags compare against those positions. Page navigation
 * and read-aloud progress both read _pageItems by index, and book progress is counted in
 * characters of each page's reference text, measured from a reading cursor page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Charting;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Editing;
using AlmeBex.Core.Grading;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Text;
using AlmeBex.Services;
using AlmeBex.Services.Editing;
using AlmeBex.Services.Voice;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace AlmeBex.ViewModels;

public partial class CloudBookEditorViewModel : ObservableObject, IReadAloudTransport
{
    private readonly IFilePickerService _filePicker;
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IBlobStorageService _blobs;
    private readonly IImageCache _imageCache;
    private readonly IAuthService _auth;
    private readonly IPinyinService _pinyin;
    private readonly ILlmTextService _llm;
    private readonly IEnrichmentService _enrichment;
    private readonly IPageEditRequestRepository _pageEdits;
    private readonly IBookEditRequestRepository _bookEdits;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger<CloudBookEditorViewModel> _logger;
    private readonly IOcrService _ocr;
    private readonly IImageCaptureService _imageCapture;
    private readonly IOcrRouter _ocrRouter;
    private readonly BookProcessingService _processing;
    private readonly IAppSettingsLauncher _appSettings;
    private readonly ICloudOcrService _cloudOcr;
    private readonly IEditorLastBookSettings _lastBookSettings;
    private readonly IEditorTextSettings _textSettings;
    private readonly ILanguageService _language;
    private readonly ICharacterCompositionService _composition;
    private readonly ITextToSpeechService _tts;
    private readonly IReadAloudSettings _readAloud;
    private readonly ReadAloudPlayer _player;
    private readonly PageManagementService _pageManagement;
    private readonly ImportScanCoordinator _importScan;

    /// <summary>
    /// Reading cursor: the page where read-aloud progress starts counting.
    /// ConsumedCharsBeforeCursor sums the pages before it, and SeekToBookProgress moves it.
    /// </summary>
    private int _readingPageIndex;

    private ReadingLevelResult? _grade;

    private readonly DispatcherQueue _ui;

    // Auto-save for the currently-edited page.
    private readonly DispatcherQueueTimer _autoSaveTimer;
    private readonly DebouncedSaveEngine<EditorPageItem> _autoSave;

    // Book-level metadata field names.
    private static readonly HashSet<string> MetadataFieldNames =
    [
        "Title", "Author", "Publisher", "Location", "Edition", "PublicationDate", "ISBN", "Summary"
    ];

    /// <summary>
    /// A change here also raises HasAutoSaveStatus, which is true only for a non-empty status.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAutoSaveStatus))]
    private string? autoSaveStatus;

    /// <summary>
    /// Pages in book order. A page's position in this collection is its page number minus one, and
    /// the selection, navigation and character-count members all rely on that.
    /// </summary>
    private readonly ObservableCollection<EditorPageItem> _pageItems;

    [ObservableProperty]
    private ObservableCollection<Book> books;

    [ObservableProperty]
    private Book? selectedBook;

    [ObservableProperty]
    private bool isLoadingBooks;

    /// <summary>
    /// A change re-raises HasStatus, ShowsIndeterminateProgress and IsNotBusy, so the status strip,
    /// progress bar and busy-gated controls follow it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus)),
     NotifyPropertyChangedFor(nameof(ShowsIndeterminateProgress))]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))]
    private string? statusMessage;

    [ObservableProperty]
    private string? errorMessage;

    // ---- Book metadata (editable) ----
    [ObservableProperty]
    private string? bookTitle;

    [ObservableProperty]
    private string? bookAuthor;

    [ObservableProperty]
    private string? bookSummary;

    [ObservableProperty]
    private string? bookIsbn;

    [ObservableProperty]
    private string? bookPublisher;

    [ObservableProperty]
    private string? bookPublicationDate;

    [ObservableProperty]
    private string? bookPublisherLocation;

    [ObservableProperty]
    private string? bookEdition;

    /// <summary>
    /// Index into _contentTypeOptions. A change re-queries the scan commands' CanExecute and
    /// re-raises the list flags and EditorTextWrapping. For example, setting it to 1 makes
    /// IsListBook true, so the editor switches to NoWrap.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCharacterListCommand)),
     NotifyCanExecuteChangedFor(nameof(ScanSpellingListCommand)),
     NotifyCanExecuteChangedFor(nameof(ScanSpellingListAllCommand)),
     NotifyPropertyChangedFor(nameof(ShowScanSpellingList)),
     NotifyPropertyChangedFor(nameof(ShowScanCharacterList)),
     NotifyPropertyChangedFor(nameof(IsListBook)),
     NotifyPropertyChangedFor(nameof(IsSpellingListBook)),
     NotifyPropertyChangedFor(nameof(IsListLikeBook)),
     NotifyPropertyChangedFor(nameof(EditorTextWrapping))]
    private int contentTypeIndex;

    /// <summary>
    /// Order matters: IsListBook tests for index 1, which is "Vocabulary list" here.
    /// </summary>
    private readonly ObservableCollection<string> _contentTypeOptions = new(["Chinese textbook", "Vocabulary list"]);

    /// <summary>
    /// Index into _languageOptions. A change re-raises the box visibility and header properties,
    /// which compare this index against fixed positions.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(ShowTranslationBox)),
     NotifyPropertyChangedFor(nameof(ShowPinyinBox)),
     NotifyPropertyChangedFor(nameof(TranslationBoxHeader)),
     NotifyPropertyChangedFor(nameof(ChineseBoxHeader)),
     NotifyPropertyChangedFor(nameof(PinyinBoxHeader))]
    private int languageIndex;

    /// <summary>
    /// Positions are read by number elsewhere. At 0 the headers are "English translation" and
    /// "Chinese". At 1 the translation and pinyin boxes are hidden and the main box is headed
    /// "Text". At 2 and 3 the headers are "English" and "Chinese".
    /// </summary>
    private readonly ObservableCollection<string> _languageOptions = new(["Mandarin (Chinese)", "English", "Dual-language", "Bilingual"]);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSourceFilename))]
    private string? bookSourceFilename;

    // ---- Translated book metadata ----
    [ObservableProperty]
    private string? bookTitleTranslated;

    [ObservableProperty]
    private string? bookAuthorTranslated;

    [ObservableProperty]
    private string? bookSummaryTranslated;

    [ObservableProperty]
    private string? bookPublisherTranslated;

    [ObservableProperty]
    private string? bookPublisherLocationTranslated;

    [ObservableProperty]
    private string? bookEditionTranslated;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCover))]
    private string? coverImageUrl;

    // ---- Enrichment ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEnrichmentStatus))]
    private string? enrichmentStatus;

    // ---- Import progress ----
    [ObservableProperty]
    private double importProgress;

    /// <summary>
    /// IsBusy or this flag alone is enough to show the indeterminate progress bar.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsIndeterminateProgress))]
    private bool isImportIndeterminate;

    // ---- Page navigation ----
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GoFirstPageCommand)),
     NotifyCanExecuteChangedFor(nameof(GoPreviousPageCommand)),
     NotifyCanExecuteChangedFor(nameof(GoNextPageCommand)),
     NotifyCanExecuteChangedFor(nameof(GoLastPageCommand)),
     NotifyPropertyChangedFor(nameof(HasSelection), nameof(PagePositionText), nameof(PagePlaceholderText),
                              nameof(CanGoPreviousPage), nameof(CanGoNextPage))]
    private EditorPageItem? selectedPage;

    // ---- Editor display ----
    [ObservableProperty]
    private double editorFontSize;

    [ObservableProperty]
    private double? editorImageHeight;

    // ---- Reading grade ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGrade))]
    private string? gradeBandText;

    [ObservableProperty]
    private string? gradeComplexityText;

    [ObservableProperty]
    private string? gradeDetailText;

    private readonly bool _ocrAvailable;

    private readonly string _ocrStatusText;
    private readonly bool _cloudOcrAvailable;
    private readonly IReadOnlyList<OcrEngineOption> _ocrEngines;

    [ObservableProperty]
    private OcrEngineOption selectedOcrEngine;

    // ---- Request a page replacement ----
    [ObservableProperty]
    private bool showSuggestPageDialog;

    [ObservableProperty]
    private string? suggestPageText;

    [ObservableProperty]
    private string? suggestPageReason;

    // ---- Request a book-details edit ----
    [ObservableProperty]
    private bool showSuggestBookDialog;

    [ObservableProperty]
    private string? suggestBookTitle;

    [ObservableProperty]
    private string? suggestBookAuthor;

    [ObservableProperty]
    private string? suggestBookSummary;

    [ObservableProperty]
    private string? suggestBookReason;

    private int _gradeGeneration;

    [ObservableProperty]
    private string? scanListWarningMessage;

    private readonly ObservableCollection<ImportPlacementOption> _importPlacements;

    [ObservableProperty]
    private bool showImportOptionsDialog;

    /// <summary>
    /// The read flag, the chosen placement and the acknowledgement together decide ImportNeedsAck,
    /// ImportBlockedForNonManager and CanConfirmImport, so each of these fields re-raises the ones
    /// that read it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImportNeedsAck)),
     NotifyPropertyChangedFor(nameof(ImportBlockedForNonManager)), NotifyPropertyChangedFor(nameof(CanConfirmImport))]
    private bool importBookHasBeenRead;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmImport))]
    private bool importAcknowledged;

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(ImportBlockedForNonManager)), NotifyPropertyChangedFor(nameof(ImportNeedsAck)),
     NotifyPropertyChangedFor(nameof(CanConfirmImport))]
    private ImportPlacementOption selectedImportPlacement;

    private string? _pendingImportPath;

    private bool _pendingImportIsPdf;

    [ObservableProperty]
    private bool showOpenAppSettings;

    [ObservableProperty]
    private bool showDeletePageDialog;

    private EditorPageItem? _pendingDeletePage;

    private readonly ObservableCollection<CharacterBreakdownItem> _pageBreakdown;

    [ObservableProperty]
    private bool showPageBreakdown;

    [ObservableProperty]
    private bool isPageBreakdownOpen;

    private bool _pageBreakdownStale;

    [ObservableProperty]
    private string? pageBreakdownOverflow;

    private string? _resolvedVoiceId;

    private readonly ObservableCollection<string> _speedOptions = new(new[] { "0.5×", "1×" });

    [ObservableProperty]
    private int speedIndex;

    [ObservableProperty]
    private bool loopEnabled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEchoSettings), nameof(ShowEchoSettingsInPanel))]
    private bool echoEnabled;

    /// <summary>
    /// The number means seconds or lines depending on EchoUnitIndex; the field name does not change
    /// with the unit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EchoGapText))]
    private double echoGapSeconds;

    /// <summary>
    /// Order matches EchoUnitIndex: 0 is "sec" and 1 is "lines". EchoGapText indexes this list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<string> _echoUnitOptions = new(new[] { "sec", "lines" });

    /// <summary>Session-only echo spacing mode; not persisted. 0 = sec, 1 = lines.</summary>
    [ObservableProperty]
    private int echoUnitIndex;

    // ---- Playback state (bound to the player strip) ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayPauseLabel)), NotifyPropertyChangedFor(nameof(IsPreparing))]
    private bool isPaused;

    /// <summary>
    /// IsPreparing watches this value: while reading and not paused, a progress of 0 or less counts
    /// as still preparing.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPreparing))]
    private double pageProgress;

    [ObservableProperty]
    private double bookProgress;

    [ObservableProperty]
    private string? readingPositionText;

    [ObservableProperty]
    private string? chineseSelection;

    [ObservableProperty]
    private bool noChineseVoice;

    [ObservableProperty]
    private bool voiceUnavailableOffline;

    [ObservableProperty]
    private bool showInstallVoice;

    [ObservableProperty]
    private bool showMoreVoicesHint;

    /// <summary>True while the player is reading a page.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotReading))]
    private bool isReading;

    private readonly ObservableCollection<string> _karaokeModeOptions = new(new[] { "Back-and-forth", "One-direction" });

    [ObservableProperty]
    private int karaokeModeIndex;

    private readonly ObservableCollection<ReadingChar> _readingChars = [];

    public ObservableCollection<ImportPlacementOption> ImportPlacements => _importPlacements;

    public bool HasAutoSaveStatus => !string.IsNullOrEmpty(AutoSaveStatus);

    /// <summary>The status strip shows while work runs or a message stands.</summary>
    public bool HasStatus => IsBusy || !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// The bar is indeterminate if general work is running or an import cannot report a fraction.
    /// </summary>
    public bool ShowsIndeterminateProgress => IsBusy || IsImportIndeterminate;

    public bool IsNotBusy => !IsBusy;

    /// <summary>Content type 1 is "Vocabulary list".</summary>
    public bool IsListBook => ContentTypeIndex == 1;

    /// <summary>
    /// Reads the flag on the selected book; with no book selected it is false.
    /// </summary>
    public bool IsSpellingListBook => SelectedBook?.IsSpellingList == true;

    /// <summary>
    /// Both kinds of book are treated as lists, so they get the list scan option and unwrapped
    /// text.
    /// </summary>
    public bool IsListLikeBook => IsListBook || IsSpellingListBook;

    public bool ShowScanCharacterList => IsListLikeBook;

    public bool ShowScanSpellingList => IsSpellingListBook;

    /// <summary>List entries keep one entry a line; running text wraps.</summary>
    public TextWrapping EditorTextWrapping => IsListLikeBook ? TextWrapping.NoWrap : TextWrapping.Wrap;

    /// <summary>Language 1 is English, which has neither a translation nor pinyin.</summary>
    public bool ShowTranslationBox => LanguageIndex != 1;

    public bool ShowPinyinBox => LanguageIndex != 1;

    public string TranslationBoxHeader => LanguageIndex == 0 ? "English translation" : "English";

    public string ChineseBoxHeader => LanguageIndex == 1 ? "Text" : "Chinese";

    public string PinyinBoxHeader => "Pinyin";

    public bool HasSourceFilename => !string.IsNullOrEmpty(BookSourceFilename);

    public bool HasCover => !string.IsNullOrEmpty(CoverImageUrl);

    public bool HasEnrichmentStatus => !string.IsNullOrEmpty(EnrichmentStatus);

    public bool HasSelection => SelectedPage is not null;

    /// <summary>
    /// Equals -1 when nothing is selected, or when the selected item is not in _pageItems. IndexOf
    /// searches the list on each read.
    /// </summary>
    private int SelectedIndex => SelectedPage is null ? -1 : _pageItems.IndexOf(SelectedPage);

    /// <summary>
    /// Shows the page number counted from one. For example, index 2 in a five-page book gives "Page
    /// 3 of 5".
    /// </summary>
    public string PagePositionText => SelectedIndex < 0 ? string.Empty : $"Page {SelectedIndex + 1} of {_pageItems.Count}";

    /// <summary>
    /// The placeholder explains an empty book differently from a book whose pages are simply
    /// unselected.
    /// </summary>
    public string PagePlaceholderText => _pageItems.Count == 0 ? "This book has no pages yet." : "Pick a page to edit it.";

    public bool CanGoPreviousPage => SelectedIndex > 0;

    /// <summary>
    /// False with no selection or on the last page. For example, with 5 pages, index 3 allows next
    /// and index 4 does not.
    /// </summary>
    public bool CanGoNextPage => SelectedIndex >= 0 && SelectedIndex < _pageItems.Count - 1;

    public bool HasGrade => !string.IsNullOrEmpty(GradeBandText);

    /// <summary>Importing over a book that has been read, in a way that disturbs its pages, needs an acknowledgement.</summary>
    public bool ImportNeedsAck => ImportBookHasBeenRead && SelectedImportPlacement?.IsDisruptive == true;

    /// <summary>Only a family manager may make that disruptive import.</summary>
    public bool ImportBlockedForNonManager => ImportNeedsAck && _auth.CurrentRole is not (UserRole.Manager or UserRole.Admin);

    /// <summary>
    /// Confirmation needs a chosen placement and no manager block, plus an acknowledgement when one
    /// is required. For example, a Member making a disruptive import over a book that has been read
    /// is blocked outright, while a Manager in that case can confirm only after ImportAcknowledged
    /// is set.
    /// </summary>
    public bool CanConfirmImport => SelectedImportPlacement is not null && !ImportBlockedForNonManager && (!ImportNeedsAck || ImportAcknowledged);

    public bool ShowEchoSettings => EchoEnabled;

    public bool ShowEchoSettingsInPanel => EchoEnabled;

    /// <summary>"1.5 sec" or "2 lines", after the session's echo unit.</summary>
    public string EchoGapText => $"{EchoGapSeconds:0.#} {_echoUnitOptions[EchoUnitIndex]}";

    /// <summary>
    /// The label names the action the button will take, so a paused player shows "Play".
    /// </summary>
    public string PlayPauseLabel => IsPaused ? "Play" : "Pause";

    /// <summary>Reading has been asked for but no speech has come yet.</summary>
    public bool IsPreparing => IsReading && !IsPaused && PageProgress <= 0;

    public bool IsNotReading => !IsReading;

    /// <summary>
    /// Runs only when CanGoPreviousPage holds, so SelectedIndex is at least 1 and index - 1 stays
    /// in range.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPreviousPage))]
    private void GoPreviousPage() => SelectedPage = _pageItems[SelectedIndex - 1];

    [RelayCommand(CanExecute = nameof(CanGoNextPage))]
    private void GoNextPage() => SelectedPage = _pageItems[SelectedIndex + 1];

    /// <summary>
    /// Shares the next-page guard: it is enabled only when a page is selected and it is not already
    /// the last one, so _pageItems is not empty when ^1 is read.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNextPage))]
    private void GoLastPage() => SelectedPage = _pageItems[^1];

    /// <summary>
    /// Counts a page by its reference text length in UTF-16 code units; a null text counts as 0.
    /// </summary>
    private int PageChars(int index) => _pageItems[index].ReferenceText?.Length ?? 0;

    /// <summary>
    /// Total characters over all pages; it is 0 for an empty book.
    /// </summary>
    public int BookSpanChars => Enumerable.Range(0, _pageItems.Count).Sum(PageChars);

    /// <summary>
    /// The cursor is clamped to the page count, so a cursor at or past the end sums every page
    /// instead of reading past the list.
    /// </summary>
    public int ConsumedCharsBeforeCursor => Enumerable.Range(0, Math.Min(_readingPageIndex, _pageItems.Count)).Sum(PageChars);

    /// <summary>
    /// Characters from the cursor page to the book's end, and 0 when not reading. For example,
    /// pages of 100, 80 and 50 characters with the cursor at 1 give 230 - 100 = 130.
    /// </summary>
    public int TtsTotalChars => IsReading ? BookSpanChars - ConsumedCharsBeforeCursor : 0;

    public bool HasBookProgress => TtsTotalChars > 0;

    /// <summary>
    /// BookProgress is truncated to a whole number and the result floored at zero. For example, 130
    /// total with progress 40.7 shows "90 characters left".
    /// </summary>
    public string BookRemainingDisplay => $"{Math.Max(0, TtsTotalChars - (int)BookProgress)} characters left";

    /// <summary>Moves reading to the page that holds the character <paramref name="progress"/> past the cursor.</summary>
    public void SeekToBookProgress(double progress)
    {
        // Turns the progress, which counts from the cursor page, into an absolute character offset
        // from the start of the book.
        var target = ConsumedCharsBeforeCursor + (int)progress;
        var index = 0;
        // Walks forward while the next page ends at or before the target, so an offset that lands
        // exactly on a page boundary selects the following page. It stops at the last page, so
        // index stays in range, and on an empty list the loop never runs and index stays 0. For
        // example, pages of 100, 80 and 50 with the cursor at 1 and progress 90 give a target of
        // 190, and the walk ends at index 2, which spans 180 to 229.
        for (var seen = 0; index < _pageItems.Count - 1 && seen + PageChars(index) <= target; index++)
            seen += PageChars(index);
        // Moving the cursor changes ConsumedCharsBeforeCursor and TtsTotalChars for every read
        // after this call.
        _readingPageIndex = index;
        BookProgress = progress;
        // An empty book clears the selection instead of indexing an empty list.
        SelectedPage = _pageItems.Count == 0 ? null : _pageItems[index];
    }
}
