using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlmeBex.Cloud;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Data;
using AlmeBex.Helpers;
using AlmeBex.Services;
using AlmeBex.Services.Editing;

namespace AlmeBex.ViewModels;

/// <summary>
/// What the editor's page, photo, pinyin and book-detail commands stand on: the editor's store and
/// its cloud sync, the page list built from the store, and the photo, speech and window helpers.
/// </summary>
public partial class CloudBookEditorViewModel
{
    private readonly EditorStore db;
    private readonly EditorCloudSync cloud;
    private readonly EditorAppContext app;
    private readonly CasualPageRepository casualRepo;
    private readonly EditorSpeech tts;
    private readonly InlineCameraCapture cameraService;
    private readonly PageFilePicker filePickerService;
    private readonly IPdfImportService _pdfImport;

    /// <summary>Pinyin made for texts in this session.</summary>
    private PinyinCache? Repo { get; } = new();

    /// <summary>Tells the bound editor to read the page or the book's details again.</summary>
    private EditorViewRefresher EditorView { get; }

    /// <summary>The pages as the import reports them.</summary>
    private PageDatabase database => new(_pageItems);

    /// <summary>The open book's pages, in order.</summary>
    public ObservableCollection<EditorPageItem> Pages => _pageItems;

    /// <summary>Books with something to review.</summary>
    [ObservableProperty]
    public partial ObservableCollection<Book> NoticeBooks { get; set; } = [];

    /// <summary>The open book, as the store holds it.</summary>
    [ObservableProperty]
    public partial Book? CurrentBook { get; set; }

    /// <summary>The open book's id as text.</summary>
    [ObservableProperty]
    public partial string? BookId { get; set; }

    [ObservableProperty]
    public partial bool IsEditorSelectionMode { get; set; }

    /// <summary>The book-details form of the "suggest book details" dialog.</summary>
    [ObservableProperty]
    public partial Book SuggestBook { get; set; } = new();

    /// <summary>The page whose picture is the book's cover.</summary>
    [ObservableProperty]
    public partial Guid? SelectedThumbnailPageId { get; set; }

    [ObservableProperty]
    public partial bool IsEditorActive { get; set; }

    [ObservableProperty]
    public partial bool IsPageEditDrawerOpen { get; set; }

    [ObservableProperty]
    public partial bool IsBookDetailSidebarVisible { get; set; }

    [ObservableProperty]
    public partial bool IsProcessing { get; set; }

    [ObservableProperty]
    public partial string? ProgressDescription { get; set; }

    private string CasualDerivedChars => app.CasualText;

    /// <summary>Opening the import options asks for the PDF to import.</summary>
    partial void OnIsImportOptionsOpenChanged(bool value)
    {
        if (value) _ = PickImportPdfAsync();
    }

    private async Task PickImportPdfAsync()
    {
        var picked = await _filePicker.PickPdfsAsync();
        _pendingImportPath = picked.FirstOrDefault();
        _pendingImportIsPdf = _pendingImportPath is not null;
    }

    /// <summary>Reads the account's books (through the store) into the book list.</summary>
    private async Task LoadBooksAsync()
    {
        var list = await cloud.PullBooksAsync();
        // The picker shows a book's title as it was when the book was picked, so the open book is picked again from
        // the new list (by its id). It is already open, so this goes through the field, which opens nothing.
        var open = list.FirstOrDefault(b => b.Id == SelectedBook?.Id) ?? SelectedBook;
        selectedBook = null;
        OnPropertyChanged(nameof(SelectedBook));
        Books = new ObservableCollection<Book>(list);
        NoticeBooks = new ObservableCollection<Book>(list.Where(b => b.NeedsReview));
        selectedBook = open;
        OnPropertyChanged(nameof(SelectedBook));
    }

    /// <summary>Opens the selected book again (listing it, and so picking it, when it is new): its details and its pages.</summary>
    private Task LoadBookDataAsync()
    {
        if (SelectedBook is { } book && !Books.Contains(book))
        {
            Books.Add(book);
            OnPropertyChanged(nameof(SelectedBook));
        }
        return OpenBookAsync(SelectedBook);
    }

    /// <summary>Sends the open book's saved changes, reads its pages back and rebuilds the page list.</summary>
    private async Task LoadPagesAsync()
    {
        if (CurrentBookId is not { } bookId) return;
        await cloud.SyncAsync();
        var rows = await db.BookPages.AsNoTracking().Where(p => p.BookId == bookId).OrderBy(p => p.PageNumber).ToListAsync();
        if (CurrentBookId != bookId) return;
        var keep = SelectedPage?.Id;
        foreach (var item in _pageItems) item.PropertyChanged -= OnPageItemChanged;
        _pageItems.Clear();
        foreach (var row in rows)
        {
            var item = new EditorPageItem(row, SelectedThumbnailPageId) { Position = _pageItems.Count };
            item.PropertyChanged += OnPageItemChanged;
            _pageItems.Add(item);
        }
        OnPropertyChanged(nameof(PagePlaceholderText));
        SelectedPage = _pageItems.FirstOrDefault(p => p.Id == keep) ?? _pageItems.FirstOrDefault();
        await LoadPageImagesAsync(bookId);
    }

    /// <summary>Brings the page's latest text into the suggestion box, saving pending edits first.</summary>
    private async Task LoadPageOcrAsync(EditorPageItem? page)
    {
        if (page is null) return;
        await FlushAutoSaveAsync();
        SuggestPageText = page.OcrText;
    }

    /// <summary>The parts of a text that hold Chinese: list entries for list categories, else lines.</summary>
    private static string[] IncomingOcrTexts(string? text, string category)
    {
        var separators = ChineseTags.IsSpellingPage(category) ? new[] { '\n', ' ', ',', '，', '、' } : ['\n'];
        return (text ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Any(SpellingRowMatcher.IsHan))
            .ToArray();
    }

    private Task ChooseSelectedFeaturedPage(EditorPageItem page) => ApplyNextBookReaderCardPageFromThumbnailAsync(page, persist: true);

    /// <summary>Makes a page's picture the book's cover; <paramref name="persist"/> also uploads it as the cover.</summary>
    private async Task ApplyNextBookReaderCardPageFromThumbnailAsync(EditorPageItem page, bool persist)
    {
        SelectedThumbnailPageId = page.Id;
        foreach (var item in _pageItems) item.IsFeaturedPageSelected = item.Id == page.Id;
        if (CurrentBook is { } book) book.PageNumberOfCover = page.Number;
        if (page.BlobPath is null) return;
        if (!persist)
        {
            CoverImageUrl = page.ImageUrl;
            return;
        }
        await using var image = await _blobs.DownloadAsync(page.BlobPath);
        using var bytes = new MemoryStream();
        await image.CopyToAsync(bytes);
        await ApplyNextBookReaderCardPageFromImageAsync(bytes.ToArray(), persist);
    }

    /// <summary>Makes a picture the book's cover; <paramref name="persist"/> uploads it and saves the book.</summary>
    private async Task ApplyNextBookReaderCardPageFromImageAsync(byte[] image, bool persist)
    {
        if (!persist || CurrentBookId is not { } bookId) return;
        using var content = new MemoryStream(image);
        var coverPath = await _books.SetCoverAsync(bookId, content);
        if (await db.Books.FindAsync(bookId) is { } book)
        {
            book.CoverBlobPath = coverPath;
            await db.SaveChangesAsync();
        }
        CoverImageUrl = await _imageCache.GetImageSourceAsync(coverPath);
    }

    /// <summary>
    /// The text's pinyin, one syllable an entry: <paramref name="existing"/> when it already covers
    /// every character, else made by the translation service (and remembered for the session).
    /// </summary>
    private async Task<List<string>> EnsurePinyinForText(string? text, List<string>? existing = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return existing ?? [];
        var needed = text.Count(SpellingRowMatcher.IsHan);
        if (needed == 0) return existing ?? [];
        if (existing is { Count: > 0 } && existing.Count >= needed) return existing;
        if (Repo?.GetCachedPinyin(text) is { Count: > 0 } cached) return cached;
        if (!_llm.IsConfigured) return existing ?? [];
        var result = await _llm.TranslatePageAsync(text, wantPinyin: true, wantEnglish: false, "zh", null, CancellationToken.None);
        var pinyin = EditorCloudSync.SplitPinyin(result.Pinyin);
        Repo?.Remember(text, pinyin);
        return pinyin;
    }

    /// <summary>Stores pinyin on a page when it covers more than the page has; returns the page, or null when nothing changed.</summary>
    private async Task<EditorPageItem?> MergeMissingPinyinToPageAsync(Guid pageId, List<string> pinyin)
    {
        var row = await db.BookPages.FindAsync(pageId);
        if (row is null || pinyin.Count <= row.Pinyin.Count) return null;
        row.Pinyin = pinyin;
        row.ModifiedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await cloud.SyncAsync();
        return new EditorPageItem(row, SelectedThumbnailPageId);
    }

    /// <summary>Puts a fresh copy of a page in the list in place of the old one (or adds it).</summary>
    private void replaceLoadedPage(EditorPageItem page)
    {
        var index = _pageItems.ToList().FindIndex(p => p.Id == page.Id);
        if (index < 0)
        {
            insertLoadedPage(page);
            return;
        }
        var old = _pageItems[index];
        old.PropertyChanged -= OnPageItemChanged;
        _autoSave.Forget(old);
        page.Position = index;
        page.PropertyChanged += OnPageItemChanged;
        _pageItems[index] = page;
        _ = LoadPageImageAsync(page);
    }

    /// <summary>Adds a page to the list in page-number order.</summary>
    private void insertLoadedPage(EditorPageItem page)
    {
        var index = _pageItems.TakeWhile(p => p.Number <= page.Number).Count();
        page.Position = index;
        page.PropertyChanged += OnPageItemChanged;
        _pageItems.Insert(index, page);
        OnPropertyChanged(nameof(PagePlaceholderText));
        OnPropertyChanged(nameof(PagePositionText));
        _ = LoadPageImageAsync(page);
    }

    /// <summary>Shows a page's picture from the image cache.</summary>
    private async Task LoadPageImageAsync(EditorPageItem page)
    {
        if (page.BlobPath is null) return;
        try
        {
            page.ImageUrl = await _imageCache.GetImageSourceAsync(page.BlobPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "No image for page {PageId}", page.PageId);
        }
    }

    private void RefreshPageOcrState(EditorPageItem page)
    {
        SuggestPageText = page.OcrText;
        OnPropertyChanged(nameof(PagePositionText));
    }

    private void OpenPageEditor(EditorPageItem page)
    {
        SelectedPage = page;
        IsEditorActive = true;
        IsPageEditDrawerOpen = true;
    }

    private void OpenSelectedPageEditor()
    {
        if (SelectedPage is not null) OpenPageEditor(SelectedPage);
    }

    /// <summary>Writes scanned characters to the selected page, one a line.</summary>
    private async Task ApplyScannedCharactersToPageAsync(IReadOnlyList<string> chars)
    {
        if (SelectedPage is null || await db.BookPages.FindAsync(SelectedPage.Id) is not { } row) return;
        row.OcrText = string.Join("\n", chars);
        row.Pinyin = await EnsurePinyinForText(row.OcrText);
        row.IsHumanVerified = false;
        row.ModifiedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await cloud.SyncAsync();
        var page = new EditorPageItem(row, SelectedThumbnailPageId);
        replaceLoadedPage(page);
        SelectedPage = page;
        StatusMessage = Booki18n.Status_OcrUpdated;
    }

    /// <summary>Puts scanned spelling rows in the selected page's text; the edit saves like a typed one.</summary>
    private void ApplyScannedSpellingsToPage(IReadOnlyList<string> rows)
    {
        if (SelectedPage is null) return;
        SelectedPage.PendingTextSource = PageTextSourcesOcr;
        SelectedPage.ReferenceText = string.Join("\n", rows);
        StatusMessage = Booki18n.Status_OcrUpdated;
    }

    private const string PageTextSourcesOcr = AlmeBex.Core.Editing.PageTextSources.Device;

    /// <summary>The stored text with the matched lines it lacks added at the end; null when it has no text.</summary>
    private static string? MergeOcrTextSegments(string current, string matched)
    {
        if (string.IsNullOrWhiteSpace(current)) return null;
        var lines = current.Split('\n').Select(l => l.Trim()).ToHashSet();
        var added = matched.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !lines.Contains(l));
        return string.Join("\n", new[] { current.TrimEnd() }.Concat(added));
    }

    /// <summary>Shows where the app's settings are; desktop has no settings page to open.</summary>
    private Task OpenAppSettingsAndRefreshAsync()
    {
        if (!_appSettings.CanOpenAppSettings) throw new PlatformNotSupportedException("This device has no app settings page.");
        ShowOpenAppSettings = false;
        return Task.CompletedTask;
    }

    /// <summary>Offers the quick-scan text as the page's text when there is any.</summary>
    private void offerReuseCasualOcr()
    {
        if (CasualDerivedChars.Length == 0) return;
        SuggestPageText = CasualDerivedChars;
        ShowSuggestPageDialog = true;
    }

    /// <summary>Moves the selected page by <paramref name="delta"/> places; false when it can't move.</summary>
    private async Task<bool> MovePageAsync(int delta)
    {
        if (SelectedPage is not { } page) return false;
        var from = _pageItems.IndexOf(page);
        var to = Math.Clamp(from + delta, 0, _pageItems.Count - 1);
        if (from < 0 || from == to) return false;
        _pageItems.Move(from, to);
        RenumberPages();
        await LoadPagesAsync();
        return true;
    }

    /// <summary>Numbers the listed pages 1..n and stores that, dropping the book's stored pages no longer listed.</summary>
    private void RenumberPages()
    {
        if (CurrentBookId is not { } bookId) return;
        var listed = _pageItems.Select((p, i) => (p.Id, Number: i + 1)).ToDictionary(x => x.Id, x => x.Number);
        foreach (var row in db.BookPages.Where(p => p.BookId == bookId).ToList())
        {
            if (listed.TryGetValue(row.Id, out var number)) row.PageNumber = number;
            else db.BookPages.Remove(row);
        }
        for (var i = 0; i < _pageItems.Count; i++)
        {
            _pageItems[i].PageNumber = i + 1;
            _pageItems[i].Position = i;
        }
        db.SaveChanges();
    }

    public partial class EditorPageItem
    {
        public EditorPageItem()
        {
        }

        /// <summary>A row built from the store's copy of a page.</summary>
        public EditorPageItem(BookPage page, Guid? featuredPageId = null)
        {
            PageId = page.Id;
            Version = page.Version;
            PageNumber = page.PageNumber;
            BlobPath = page.ImageUri;
            ReferenceText = page.OcrText;
            Pinyin = string.Join(" ", page.Pinyin);
            EnglishTranslation = page.EnglishTranslation;
            Skipped = page.Skipped;
            IsFeaturedPageSelected = featuredPageId == page.Id;
        }

        public int Number => PageNumber;

        public Guid Id => PageId;

        public string? OcrText => ReferenceText;

        public string? ImageUri => BlobPath;

        /// <summary>The pinyin one syllable an entry.</summary>
        public List<string> Pinyins
        {
            get => EditorCloudSync.SplitPinyin(Pinyin);
            set => Pinyin = string.Join(" ", value);
        }

        /// <summary>True for the page whose picture is the cover.</summary>
        public bool IsFeaturedPageSelected { get; set; }

        public int PinyinCachedCount => Pinyins.Count;

        /// <summary>Chinese characters in the text, each wanting a pinyin syllable.</summary>
        public int OcrCachedCount => (ReferenceText ?? "").Count(SpellingRowMatcher.IsHan);

        public IReadOnlyList<string> Lines =>
            (ReferenceText ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>The open book's pages, as an import reports its result.</summary>
    private sealed record PageDatabase(IReadOnlyList<EditorPageItem> Pages);

    /// <summary>Pinyin made for texts this session, by text.</summary>
    private sealed class PinyinCache
    {
        private readonly Dictionary<string, List<string>> _byText = [];

        public List<string>? GetCachedPinyin(string text) => _byText.TryGetValue(text, out var pinyin) ? [.. pinyin] : null;

        public void Remember(string text, List<string> pinyin) => _byText[text] = [.. pinyin];

        public void InvalidateCache() => _byText.Clear();
    }

    /// <summary>Raises the change of the page and the book so bound controls read them again.</summary>
    private sealed class EditorViewRefresher(CloudBookEditorViewModel vm)
    {
        public void RefreshPageEditor() => vm.OnPropertyChanged(nameof(SelectedPage));

        public void RefreshBookMetadata()
        {
            vm.OnPropertyChanged(nameof(SelectedBook));
            vm.OnPropertyChanged(nameof(CurrentBook));
        }
    }

    /// <summary>Pages of a quick-scan book, edited in place in the store.</summary>
    private sealed class CasualPageRepository(EditorStore db)
    {
        public async Task UpdatePageAsync(Guid pageId, string newOcrText, bool? isHumanVerified, bool imageMissing, bool replaceLanguages)
        {
            var row = await db.BookPages.FindAsync(pageId) ?? throw new InvalidOperationException($"Page {pageId} is not in the editor.");
            row.OcrText = newOcrText;
            if (isHumanVerified is { } verified) row.IsHumanVerified = verified;
            row.ImageMissing = imageMissing;
            if (replaceLanguages) row.EnglishTranslation = null;
            row.ModifiedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>Reading text aloud through the editor's player.</summary>
    private sealed class EditorSpeech(CloudBookEditorViewModel vm)
    {
        public bool IsPlaying => vm.IsReading;

        public bool IsPaused => vm.IsPaused;

        /// <summary>Pauses; <paramref name="registerOnly"/> also records it as the reading's state.</summary>
        public void Pause(bool registerOnly)
        {
            vm._player.Pause();
            if (registerOnly) vm.IsPaused = true;
        }

        public void Resume(bool registerOnly)
        {
            vm._player.Resume();
            if (registerOnly) vm.IsPaused = false;
        }

        /// <summary>Speaks a text; <paramref name="registerOnly"/> shows it as the editor's reading while it runs.</summary>
        public async Task SpeakAsync(string text, Guid? entityId, bool registerOnly)
        {
            if (!vm._speaker.HasSpeech)
            {
                vm.NoChineseVoice = true;
                return;
            }
            vm.IsTtsActive = registerOnly;
            try
            {
                await vm._speaker.SpeakAsync(text, vm._resolvedVoiceId, vm.SpeedIndex == 0 ? 0.5 : 1.0, CancellationToken.None);
            }
            finally
            {
                vm.IsTtsActive = false;
            }
        }
    }

    /// <summary>A photo taken for a page, with the text read off it.</summary>
    private readonly record struct CapturedPage(byte[] Data, string? OcrText);

    /// <summary>A picture file picked for a page, with the text read off it.</summary>
    private sealed record PickedPage(byte[] ImageData, string? OcrText);

    /// <summary>Takes a page photo with the camera and reads its text.</summary>
    private sealed class InlineCameraCapture(IImageCaptureService camera, IOcrRouter ocr)
    {
        public async Task<CapturedPage?> CaptureInlineAsync(string language = "zh")
        {
            if (await camera.CaptureAsync() is not { } path || !File.Exists(path)) return null;
            var data = await File.ReadAllBytesAsync(path);
            return new CapturedPage(data, (await ocr.RecognizeWithProviderAsync(data, language)).Text);
        }
    }

    /// <summary>Picks a page picture from a file and reads its text.</summary>
    private sealed class PageFilePicker(IFilePickerService picker, IOcrRouter ocr)
    {
        public async Task<PickedPage?> PickAndReadAsync()
        {
            if ((await picker.PickImagesAsync())?.FirstOrDefault() is not { } path || !File.Exists(path)) return null;
            var data = await File.ReadAllBytesAsync(path);
            return new PickedPage(data, (await ocr.RecognizeWithProviderAsync(data)).Text);
        }
    }
}
