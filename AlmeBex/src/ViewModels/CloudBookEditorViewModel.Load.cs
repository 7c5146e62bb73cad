/*
 * Builds the editor's helpers from its services, opens the selected book by clearing the old page
 * state and loading the new book's pages and cover, and saves page edits through a debounced
 * autosave. Selecting a book starts OpenBookAsync and keeps its task in _opening, so later steps
 * can wait for the pages before picking one. A text edit on a page item is queued with _autoSave,
 * restarts a one-shot timer, and the timer's tick runs FlushAutoSaveAsync, which writes each
 * queued item with SavePageItemAsync first to the page repository and then to the local sync
 * store. The second part adds resuming the last book, building new lists from a camera photo or a
 * PDF in the local EditorStore before syncing them, suggesting page text from a photo, PDF import
 * and saving the content type.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Velbelor.Telemetry;
using Microsoft.EntityFrameworkCore;
using AlmeBex.Cloud;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Editing;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Text;
using AlmeBex.Core.Data;
using AlmeBex.Helpers;
using AlmeBex.Model;
using AlmeBex.Services;
using AlmeBex.Services.Editing;
using AlmeBex.Services.Voice;

namespace AlmeBex.ViewModels;

/// <summary>The editor's construction, opening a book's pages, saving, OCR and reading a page aloud.</summary>
public partial class CloudBookEditorViewModel
{
    /// <summary>
    /// Quiet time after the last edit before the one-shot timer fires and flushes; each edit stops
    /// and restarts the timer, so typing keeps pushing the save back.
    /// </summary>
    private static readonly TimeSpan AutoSaveDelay = TimeSpan.FromSeconds(1.5);

    private readonly IReadAloudSpeaker _speaker;
    /// <summary>
    /// Cancels the speech started by ReadFromPageAsync; a new source replaces it on each read.
    /// </summary>
    private CancellationTokenSource? _readCts;

    public CloudBookEditorViewModel(
        IFilePickerService filePicker, IBookRepository books, IPageRepository pages, IBlobStorageService blobs,
        IImageCache imageCache, IAuthService auth, IPinyinService pinyin, ILlmTextService llm, IEnrichmentService enrichment,
        IPageEditRequestRepository pageEdits, IBookEditRequestRepository bookEdits, IVelbelorTelemetry telemetry,
        ILogger<CloudBookEditorViewModel> logger, IOcrService ocr, IImageCaptureService imageCapture, IOcrRouter ocrRouter,
        IAppSettingsLauncher appSettings, ICloudOcrService cloudOcr, IEditorLastBookSettings lastBookSettings,
        IEditorTextSettings textSettings, ILanguageService language, ICharacterCompositionService composition,
        ITextToSpeechService tts, IReadAloudSettings readAloud, IReadAloudSpeaker speaker, IPdfImportService pdfImport,
        ISessionRepository sessions, IDbContextFactory<EditorStore> editorStore, IBookImportService? bookImport = null)
    {
        _filePicker = filePicker;
        _books = books;
        _pages = pages;
        _blobs = blobs;
        _imageCache = imageCache;
        _auth = auth;
        _pinyin = pinyin;
        _llm = llm;
        _enrichment = enrichment;
        _pageEdits = pageEdits;
        _bookEdits = bookEdits;
        _telemetry = telemetry;
        _logger = logger;
        _ocr = ocr;
        _imageCapture = imageCapture;
        _ocrRouter = ocrRouter;
        _appSettings = appSettings;
        _cloudOcr = cloudOcr;
        _lastBookSettings = lastBookSettings;
        _textSettings = textSettings;
        _language = language;
        _composition = composition;
        _tts = tts;
        _readAloud = readAloud;
        _speaker = speaker;
        _processing = new BookProcessingService(blobs, pinyin, llm, ocr, ocrRouter);
        _pageManagement = new PageManagementService(books, pages, blobs, auth, ocr, telemetry, logger, TimeSpan.FromHours(1));
        _importScan = new ImportScanCoordinator(pdfImport, bookImport!, imageCapture, sessions, logger);
        _pdfImport = pdfImport;
        // One context is created and kept for the view model's lifetime; EnsureCreated builds the
        // local store's schema when it is missing, before EditorCloudSync and CasualPageRepository
        // use it.
        db = editorStore.CreateDbContext();
        db.Database.EnsureCreated();
        // The lambda reads CurrentBookId on each call, so the sync follows whichever book is open
        // at that moment, not the one open now.
        cloud = new EditorCloudSync(db, books, pages, auth, () => CurrentBookId);
        app = new EditorAppContext(telemetry, blobs, imageCache, ocrRouter, cloudOcr);
        casualRepo = new CasualPageRepository(db);
        this.tts = new EditorSpeech(this);
        cameraService = new InlineCameraCapture(imageCapture, ocrRouter);
        filePickerService = new PageFilePicker(filePicker, ocrRouter);
        EditorView = new EditorViewRefresher(this);
        // Page photos are stored in a folder from PagePhotoFolderAsync, so the folder depends on
        // the family and on CurrentBookId when an image is saved.
        LocalImageStore.Configure(blobs, PagePhotoFolderAsync, Path.Combine(AppServices.DataFolder, "page-images"));

        // The constructor must run on a thread with a dispatcher queue: GetForCurrentThread
        // returns null elsewhere, and CreateTimer below would then throw.
        _ui = DispatcherQueue.GetForCurrentThread();
        _player = new ReadAloudPlayer(tts, speaker, logger, _ui);
        _autoSave = new DebouncedSaveEngine<EditorPageItem>();
        // The timer is created from the UI queue, so its Tick and the flush it starts run on the
        // UI thread.
        _autoSaveTimer = _ui.CreateTimer();
        _autoSaveTimer.Interval = AutoSaveDelay;
        _autoSaveTimer.IsRepeating = false;
        _autoSaveTimer.Tick += async (_, _) => await FlushAutoSaveAsync();

        _pageItems = [];
        _pageBreakdown = [];
        _importPlacements =
        [
            new(PagePlacement.Append, "Add after the last page", false),
            new(PagePlacement.InsertBefore, "Insert before this page", false),
            new(PagePlacement.InsertAfter, "Insert after this page", false),
            new(PagePlacement.Replace, "Replace the pages", true),
        ];
        // Append is the default placement; Replace is the only option whose flag is set.
        SelectedImportPlacement = _importPlacements[0];
        Books = [];

        _ocrEngines = ocrRouter.Engines;
        // OCR counts as available when either the device engine or any engine behind the router is
        // supported; the status text stays empty in that case.
        _ocrAvailable = ocr.IsSupported || ocrRouter.AnySupported;
        _ocrStatusText = _ocrAvailable ? string.Empty : ocr.UnsupportedReason ?? "Text recognition isn't available on this device.";
        _cloudOcrAvailable = cloudOcr.IsConfigured;
        // When no listed engine matches the router's selected provider, a "Device" option is made
        // with the same availability and status text.
        SelectedOcrEngine = _ocrEngines.FirstOrDefault(e => e.Provider == ocrRouter.SelectedProvider)
            ?? new OcrEngineOption(ocrRouter.SelectedProvider, "Device", _ocrAvailable, _ocrStatusText);

        EditorFontSize = textSettings.FontSize;
        EditorImageHeight = textSettings.ImageHeight;
        // Index 1 means full speed: ReadFromPageAsync uses rate 0.5 for index 0 and 1.0 for any
        // other index.
        SpeedIndex = 1;
    }

    public ObservableCollection<string> SpeedOptions => _speedOptions;

    public bool OcrAvailable => _ocrAvailable;

    public string OcrStatusText => _ocrStatusText;

    /// <summary>List books show their entries wide, every page image at one shared height.</summary>
    public bool IsWideList => IsListLikeBook;

    /// <summary>The page image height; 0 means auto.</summary>
    public double ImageHeight => EditorImageHeight ?? 0;

    /// <summary>
    /// Changes only the view model; CommitCurrentImageHeight is the step that writes the height to
    /// the text settings.
    /// </summary>
    public void SetCurrentImageHeight(double height) => EditorImageHeight = height;

    public void CommitCurrentImageHeight() => _textSettings.SetImageHeight(EditorImageHeight);

    [RelayCommand]
    private void ToggleImageHeightAuto()
    {
        // Flips between auto (null, shown as 0 by ImageHeight) and the default height, and saves
        // the choice at once.
        EditorImageHeight = EditorImageHeight is null ? CloudPageEditorState.DefaultImageHeight : null;
        CommitCurrentImageHeight();
    }

    /// <summary>Opens the book the navigation names (a book, its id), else the first.</summary>
    public async Task LoadFromNavigationAsync(object? parameter)
    {
        // A Book, a Guid or a parsable string gives an id; anything else, null or "abc" included,
        // gives null, which matches no book, so the first book opens.
        var bookId = parameter switch
        {
            Book book => book.Id,
            Guid id => id,
            string s when Guid.TryParse(s, out var id) => id,
            _ => (Guid?)null,
        };
        IsLoadingBooks = true;
        ErrorMessage = null;
        try
        {
            await LoadBooksAsync();
            // Setting SelectedBook starts OpenBookAsync through OnSelectedBookChanged without
            // awaiting it; callers that need the pages await _opening.
            SelectedBook = Books.FirstOrDefault(b => b.Id == bookId) ?? Books.FirstOrDefault();
            if (Books.Count == 0) StatusMessage = "No books yet: add one in the library.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the editor's books failed");
            ErrorMessage = "Couldn't load your books. Check the connection and try again.";
        }
        finally
        {
            IsLoadingBooks = false;
        }
    }

    partial void OnSelectedBookChanged(Book? value)
    {
        // These properties are computed from the selected book, so the view is told to read them
        // again.
        OnPropertyChanged(nameof(IsSpellingListBook));
        OnPropertyChanged(nameof(IsListLikeBook));
        OnPropertyChanged(nameof(IsWideList));
        OnPropertyChanged(nameof(ShowScanSpellingList));
        OnPropertyChanged(nameof(ShowScanCharacterList));
        // The task is kept rather than awaited, so the setter returns at once and later code can
        // wait on it.
        _opening = OpenBookAsync(value);
    }

    /// <summary>The opening of the selected book, so a caller can wait for its pages.</summary>
    private Task _opening = Task.CompletedTask;

    partial void OnSelectedPageChanged(EditorPageItem? value)
    {
        // IndexOf gives -1 when the page isn't in the list; a null selection keeps the last
        // reading index.
        if (value is not null) _readingPageIndex = _pageItems.IndexOf(value);
    }

    /// <summary>Restores the open book from the cloud, dropping the edits not yet saved.</summary>
    public Task RestoreBookToCloudAsync()
    {
        // The timer is stopped and the queue reset before OpenBookAsync runs its own flush, so the
        // flush finds nothing queued and the unsaved edits are dropped.
        _autoSaveTimer.Stop();
        _autoSave.Reset();
        return OpenBookAsync(SelectedBook);
    }

    private async Task OpenBookAsync(Book? book)
    {
        // Pending edits are flushed while _pageItems still holds the old book's items, before the
        // list is cleared below.
        await FlushAutoSaveAsync();
        StopReading();
        _autoSave.Reset();
        AutoSaveStatus = null;
        // Handlers are removed so the old items can no longer queue saves once they leave the
        // list.
        foreach (var item in _pageItems) item.PropertyChanged -= OnPageItemChanged;
        _pageItems.Clear();
        SelectedPage = null;
        // The ids are set before the null check, so opening no book leaves an empty editor with no
        // current id.
        CurrentBookId = book?.Id;
        CurrentBook = book;
        BookId = book?.Id.ToString();
        CoverImageUrl = null;
        if (book is null) return;

        // Remembered for ShouldLoadFromActiveSession and LoadActiveSessionAsync.
        _lastBookSettings.SetLastBookId(book.Id);
        BookTitle = book.Title;
        BookAuthor = book.Author;
        BookSummary = book.Summary;
        BookIsbn = book.Isbn;
        BookPublisher = book.Publisher;
        BookPublicationDate = book.PublicationDate;
        BookPublisherLocation = book.PublisherLocation;
        BookEdition = book.Edition;
        BookSourceFilename = book.SourceFilename;
        // CurrentBook is already set, so the change handler sees the index match the book and
        // saves nothing.
        ContentTypeIndex = book.IsList ? 1 : 0;
        // Any language starting with "en", such as "en-GB", gives 1; all others give 0, and
        // OcrPageAsync maps these back to "en" and "zh".
        LanguageIndex = book.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = $"Opening {book.Title}…";
        try
        {
            // The pages load before the cover; a failure in either is reported as the same error
            // below.
            await LoadPagesAsync();
            if (book.CoverBlobPath is { } cover) CoverImageUrl = await _imageCache.GetImageSourceAsync(cover);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening book {BookId} in the editor failed", book.Id);
            ErrorMessage = "Couldn't open this book's pages. Check the connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadPageImagesAsync(Guid bookId)
    {
        // ToList takes a copy, so clearing _pageItems during the awaits can't break the loop.
        foreach (var item in _pageItems.Where(p => p.BlobPath is not null).ToList())
        {
            // Stops when another book was opened meanwhile, so the old book's images aren't
            // fetched.
            if (CurrentBookId != bookId) return;
            try
            {
                item.ImageUrl = await _imageCache.GetImageSourceAsync(item.BlobPath!);
            }
            catch (Exception ex)
            {
                // A missing image only leaves that page's ImageUrl as it was; the loop goes on.
                _logger.LogDebug(ex, "No image for page {PageId}", item.PageId);
            }
        }
    }

    /// <summary>An edit to a page's text queues its save.</summary>
    private void OnPageItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four properties queue a save, so setting ImageUrl or other display state
        // writes nothing.
        if (sender is not EditorPageItem item || e.PropertyName is not (nameof(EditorPageItem.ReferenceText)
                or nameof(EditorPageItem.Pinyin) or nameof(EditorPageItem.EnglishTranslation) or nameof(EditorPageItem.Skipped)))
            return;
        AutoSaveStatus = "Unsaved changes";
        _autoSave.Touched(item, _autoSaveTimer.Stop, _autoSaveTimer.Start);
    }

    /// <summary>Saves the selected page now.</summary>
    [RelayCommand]
    private async Task SavePageAsync()
    {
        if (SelectedPage is null) return;
        // A no-op is passed in place of the timer's Start so no delayed save is scheduled; the
        // flush below saves at once.
        _autoSave.Touched(SelectedPage, _autoSaveTimer.Stop, () => { });
        await FlushAutoSaveAsync();
    }

    private async Task FlushAutoSaveAsync()
    {
        // Stopping first keeps a tick from starting another flush while this one runs.
        _autoSaveTimer.Stop();
        await _autoSave.FlushAsync(null, SavePageItemAsync, _autoSaveTimer.Start, CancellationToken.None);
    }

    /// <summary>Writes one page's text, pinyin and translation through the page repository.</summary>
    private async Task<bool> SavePageItemAsync(EditorPageItem item)
    {
        try
        {
            AutoSaveStatus = "Saving…";
            // The text box gives its line breaks as "\r"; pages keep "\n", which reading and the lists split on.
            var text = item.ReferenceText?.ReplaceLineEndings("\n");
            var pinyin = item.Pinyin?.ReplaceLineEndings("\n");
            var english = item.EnglishTranslation?.ReplaceLineEndings("\n");
            // The item's version goes in and the new one comes back, so the next save sends the
            // current version; the pending source is taken and cleared so it is stamped only once.
            item.Version = await _pages.UpdateContentAsync(item.PageId, item.Version, text ?? string.Empty,
                pinyin ?? string.Empty, english ?? string.Empty, item.Skipped, item.TakePendingTextSource());
            // The local copy is updated only after the repository accepted the save, with the new
            // version.
            await cloud.AcceptSavedPageAsync(item.PageId, text, pinyin, english, item.Skipped,
                item.Version);
            AutoSaveStatus = $"Saved {item.PageLabel}";
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving page {PageId} failed", item.PageId);
            AutoSaveStatus = $"Couldn't save {item.PageLabel}. Save it again once you're online.";
            // On failure the item is passed to Forget and false is returned; the status asks the
            // user to save again.
            _autoSave.Forget(item);
            return false;
        }
    }

    /// <summary>Reads the selected page's photo into its text with the picked OCR engine.</summary>
    [RelayCommand]
    private async Task OcrPageAsync(CancellationToken ct)
    {
        var page = SelectedPage;
        // Covers both no selected page and a page without a photo.
        if (page?.BlobPath is null)
        {
            StatusMessage = "This page has no photo to read.";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = $"Reading {page.PageLabel}…";
        try
        {
            // The photo is copied into memory because the router takes a byte array; the language
            // follows LanguageIndex.
            await using var image = await _blobs.DownloadAsync(page.BlobPath, ct);
            using var bytes = new MemoryStream();
            await image.CopyToAsync(bytes, ct);
            var result = await _ocrRouter.RecognizeWithProviderAsync(bytes.ToArray(), LanguageIndex == 1 ? "en" : "zh", ct);
            // A null provider means no engine returned text; the message then depends on whether
            // OCR is available at all.
            if (result.Provider is null)
            {
                StatusMessage = null;
                ErrorMessage = _ocrAvailable ? "No text was found on this photo." : _ocrStatusText;
                return;
            }
            // The source is set before the text, because the text change queues the save that
            // takes the source through TakePendingTextSource.
            page.PendingTextSource = PageTextSources.Device;
            page.ReferenceText = result.Text;
            StatusMessage = result.FellBackToDevice
                ? $"Read {page.PageLabel} with the device's engine."
                : $"Read {page.PageLabel}.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OCR of page {PageId} failed", page.PageId);
            StatusMessage = null;
            ErrorMessage = "Couldn't read this page's photo. Check the connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Reads a page's text aloud.</summary>
    private async Task ReadFromPageAsync(EditorPageItem page)
    {
        var text = page.ReferenceText;
        if (string.IsNullOrWhiteSpace(text)) return;
        // Without speech the missing-voice flag is raised and nothing is read.
        if (!_speaker.HasSpeech)
        {
            NoChineseVoice = true;
            return;
        }
        // Any earlier reading is cancelled and stopped before a fresh token is made for this one.
        _readCts?.Cancel();
        StopReading();
        _readCts = new CancellationTokenSource();
        IsPaused = false;
        IsReading = true;
        try
        {
            // A cancelled reading ends quietly; other failures show an error, and IsReading is
            // cleared in both cases.
            await _speaker.SpeakAsync(text, _resolvedVoiceId, SpeedIndex == 0 ? 0.5 : 1.0, _readCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading page aloud failed");
            ErrorMessage = "Couldn't read this page aloud.";
        }
        finally
        {
            IsReading = false;
        }
    }

    /// <summary>The blob folder a new page photo of the open book goes to.</summary>
    private async Task<string> PagePhotoFolderAsync()
    {
        // Throws when the user has no family; otherwise gives a path such as
        // "book-pages/{family}/{book}", with an empty last part when no book is open.
        var familyId = await _auth.GetFamilyIdAsync() ?? throw new InvalidOperationException("Join or create a family first.");
        return $"book-pages/{familyId}/{CurrentBookId}";
    }

    public partial class EditorPageItem
    {
        /// <summary>The text source to stamp with the next save, once.</summary>
        internal string? TakePendingTextSource()
        {
            // Reads and clears in one step, so a second call returns null until a new source is
            // set.
            var source = PendingTextSource;
            PendingTextSource = null;
            return source;
        }
    }
}

/// <summary>The editor's other ways in: resuming the open book, new lists from a photo or a PDF, a page suggestion from a photo, a PDF import.</summary>
public partial class CloudBookEditorViewModel
{
    public ObservableCollection<string> ContentTypeOptions => _contentTypeOptions;

    /// <summary>An arrival with no book named resumes the book the editor last had open.</summary>
    public bool ShouldLoadFromActiveSession(object? parameter) => parameter is null && _lastBookSettings.LastBookId is not null;

    /// <summary>Reopens the book last edited; when it is still open, its pages are read again and the page shown stays.</summary>
    public async Task LoadActiveSessionAsync()
    {
        // When the last book is still open and selected, only its pages are reloaded and the shown
        // page stays.
        if (CurrentBookId is { } open && open == _lastBookSettings.LastBookId && SelectedBook is not null)
        {
            try
            {
                await LoadPagesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Resuming book {BookId} in the editor failed", open);
                ErrorMessage = "Couldn't open this book's pages. Check the connection and try again.";
            }
            return;
        }
        // The id reaches LoadFromNavigationAsync as a boxed Guid and matches its Guid case; a book
        // that no longer exists makes the first book open.
        await LoadFromNavigationAsync(_lastBookSettings.LastBookId);
    }

    public Task OpenNewSpellingListFromBookPhotoAsync(Guid? bookId, Guid? pageId, string language) => OpenNewListAsync(BookContentType.SpellingList, fromPdf: false, language);

    public Task OpenNewSpellingListFromLocalPdfAsync(Guid? bookId, Guid? pageId, string language) => OpenNewListAsync(BookContentType.SpellingList, fromPdf: true, language);

    /// <summary>
    /// Story lists are always read in Chinese ("zh").
    /// </summary>
    public Task OpenNewStoryListFromBookPhotoAsync(Guid? bookId, Guid? pageId) => OpenNewListAsync(BookContentType.List, fromPdf: false, "zh");

    public Task OpenNewStoryListFromLocalPdfAsync(Guid? bookId, Guid? pageId) => OpenNewListAsync(BookContentType.List, fromPdf: true, "zh");

    /// <summary>
    /// Makes a new book of the given list type and language whose pages are a book photo (the camera)
    /// or a local PDF's pages, read in that language, sends it to the cloud and opens it.
    /// </summary>
    private async Task OpenNewListAsync(BookContentType type, bool fromPdf, string language)
    {
        IsBusy = true;
        StatusMessage = "Reading the new list's pages…";
        try
        {
            List<(byte[]? Image, string? Text)> pages = [];
            // Only one source is used: the camera's one photo, or the pages of the first PDF
            // picked.
            if (!fromPdf && await cameraService.CaptureInlineAsync(language) is { } photo)
                pages.Add((photo.Data, photo.OcrText));
            if (fromPdf && (await _filePicker.PickPdfsAsync()).FirstOrDefault() is { } pdf)
                pages.AddRange((await _pdfImport.ImportAsync(pdf, CancellationToken.None, language)).Pages.Select(p => (p.ImageData, p.ExtractedText)));
            StatusMessage = null;
            // A cancelled camera or picker gives no pages, and no book is made.
            if (pages.Count == 0) return;

            var list = new Book
            {
                Id = Guid.NewGuid(),
                Title = type == BookContentType.SpellingList ? "New spelling list" : "New word list",
                Author = "",
                ContentType = type,
                Language = language,
                Status = BookStatus.Draft,
                CreatedAt = DateTime.UtcNow,
            };
            // The book is saved locally and fully synced before its pages are added.
            await db.Books.AddAsync(list);
            await db.SaveChangesAsync();
            // The book is sent first, so its pages go under the cloud's id for it.
            await cloud.SyncAsync(forceFull: true);
            // Set before the pages are stored, since the image folder from PagePhotoFolderAsync
            // and the sync lambda both read CurrentBookId.
            CurrentBookId = list.Id;
            foreach (var (image, text) in pages)
            {
                await db.BookPages.AddAsync(new BookPage
                {
                    BookId = list.Id,
                    PageNumber = db.BookPages.Local.Count(p => p.BookId == list.Id) + 1,
                    OcrText = text,
                    ImageUri = image is null ? null : await LocalImageStore.SavePageImageAsync(image),
                    CreatedAt = DateTime.UtcNow,
                    Pinyin = [],
                });
            }
            await db.SaveChangesAsync();
            // The second sync sends the pages; after reloading, the new book is selected, or the
            // local instance when the list lacks it, which opens it.
            await cloud.SyncAsync();
            await LoadBooksAsync();
            SelectedBook = Books.FirstOrDefault(b => b.Id == list.Id) ?? list;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Making a new list failed");
            ErrorMessage = "Couldn't make the new list. Check the connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Opens the book and page, takes a photo of the book's page and offers its text as a correction of the page.</summary>
    public async Task SuggestPageFromBookPhotoAsync(Guid? bookId, Guid? pageId)
    {
        await LoadFromNavigationAsync(bookId);
        // Waiting for the opening fills _pageItems before the page is looked up.
        await _opening;
        if (pageId is { } id && _pageItems.FirstOrDefault(p => p.PageId == id) is { } page) SelectedPage = page;
        // If the photo is cancelled, the page stays selected and no suggestion is offered.
        if (await cameraService.CaptureInlineAsync() is not { } photo) return;
        SuggestPageText = photo.OcrText;
        OpenSuggestPageEdit();
    }

    /// <summary>Picks a local PDF and imports its pages into the named book (else the open one).</summary>
    [RelayCommand]
    private async Task ImportFromLocalPdfAsync((string? BookId, string? PageId) target)
    {
        // With no book named and none open, the first book opens; a named book opens even if
        // another is open.
        if (target.BookId is not null || CurrentBookId is null) await LoadFromNavigationAsync(target.BookId);
        await _opening;
        if (CurrentBookId is null) return;
        // Ids are compared as Guid.ToString text, so PageId must be in its lowercase hyphenated
        // form to match.
        if (target.PageId is not null && _pageItems.FirstOrDefault(p => p.PageId.ToString() == target.PageId) is { } page) SelectedPage = page;
        _pendingImportPath = (await _filePicker.PickPdfsAsync()).FirstOrDefault();
        // Both fields are set before ConfirmImportOptionsAsync, which runs only when a PDF was
        // picked.
        _pendingImportIsPdf = _pendingImportPath is not null;
        if (_pendingImportPath is null) return;
        await ConfirmImportOptionsAsync();
    }

    /// <summary>Makes the selected page's (aligned) photo the book's cover.</summary>
    public async Task UseAlignedBookPhotoAsync()
    {
        // Only a selected page with a photo can become the cover.
        if (SelectedPage is not { BlobPath: not null } page) return;
        await ChooseSelectedFeaturedPage(page);
        StatusMessage = $"{page.PageLabel} is the cover now.";
    }

    /// <summary>The content type chosen in the editor is saved to the open book, so a vocabulary list becomes a word list.</summary>
    partial void OnContentTypeIndexChanged(int value)
    {
        // Returns when no book is open or the index already matches the book, as happens when
        // OpenBookAsync sets it; index 1 saves List and 0 saves Book.
        if (CurrentBookId is not { } bookId || CurrentBook is not { } book || (value == 1) == book.IsList) return;
        // The save isn't awaited; SaveContentTypeAsync handles its own errors.
        _ = SaveContentTypeAsync(bookId, value == 1 ? BookContentType.List : BookContentType.Book);
    }

    private async Task SaveContentTypeAsync(Guid bookId, BookContentType type)
    {
        try
        {
            // A book missing from the local store is left as it is without a message.
            if (await db.Books.FindAsync(bookId) is not { } row) return;
            row.ContentType = type;
            // The open book is updated too, so the properties raised below read the new type.
            if (CurrentBook is { } open) open.ContentType = type;
            await db.SaveChangesAsync();
            // A full sync sends the changed book to the cloud before the view is told.
            await cloud.SyncAsync(forceFull: true);
            OnPropertyChanged(nameof(IsSpellingListBook));
            OnPropertyChanged(nameof(ShowScanSpellingList));
            OnPropertyChanged(nameof(IsWideList));
            StatusMessage = type.IsListLike() ? "This book is a word list now." : "This book is a textbook now.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving the content type of book {BookId} failed", bookId);
            ErrorMessage = "Couldn't save the book's type. Check the connection and try again.";
        }
    }
}
