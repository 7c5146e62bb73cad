using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Telemetry;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Serilog;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Asr;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Worksheets;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives Explain a Worksheet: pick a photo, the model ASSESSES it first, and only then helps, following the child's level.
/// </summary>
public sealed partial class ExplainWorksheetViewModel : ObservableObject, IReleasablePreviewHost
{
    private readonly IWorksheetRepository _worksheets;
    private readonly IWorksheetTutorService _tutor;
    private readonly IWorksheetSettingsService _settings;
    private readonly IAuthService _auth;
    private readonly IFilePickerService _filePicker;
    private readonly IOcrRouter _ocrRouter;
    private readonly IImageCaptureService _imageCapture;
    private readonly IPdfImportService _pdfImport;
    private readonly IAppSettingsLauncher _appSettings;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger<ExplainWorksheetViewModel> _logger;
    private readonly DispatcherQueue _dispatcher;
    private readonly ITextToSpeechService _tts;
    private readonly IAudioService _audio;
    private readonly IListenPermissionGate _listenGate;
    private readonly IAiConsentGate _consentGate;
    private readonly IAiConsentResolver _consentResolver;
    private readonly IAiConsentRefusalLog _consentRefusalLog;
    private readonly ICloudTranscriber _transcriber;
    private readonly IBlobStorageService _blobs;

    // Narration voice: the assistant's voice. Reads aloud on-device by default, or the cloud neural
    // voice when parents allow it.
    private readonly ICloudTtsService _cloudTts;
    private readonly ICloudAudioPlayer _cloudAudio;
    private readonly IAskJasSettings _voiceSettings;
    private CancellationTokenSource? _speakCts;

    // The voice the tutor speaks through — now tied to the LANGUAGE the photo/explanation is in, so a Māori
    // worksheet is read by a te reo Māori voice, not the tablet's English default. Chosen once per session
    // and reused, because selecting a specific installed voice is what keeps an English engine honest on te
    // reo text. Cleared with the session.
    private string? _tutorVoiceId;
    private bool _tutorVoiceResolvedForLanguage;

    /// <summary>Whether the tutor is reading its replies aloud right now.</summary>
    [ObservableProperty]
    private bool _speakReplies;

    /// <summary>True while the tutor is speaking a reply.</summary>
    [ObservableProperty]
    private bool _isSpeaking;

    /// <summary>The narration speed, in words per minute (slider-adjustable).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeechRateLabel))]
    private double _speechRate = 140;

    /// <summary>
    /// When true, the tutor is voiced by the high-quality cloud neural voice (paid, so the cost sits with the
    /// account that uses it); when false it reads aloud on-device. Only offered to a signed-in parent — anonymous
    /// ages use the on-device voice. Persisted per language alongside the rate.
    /// </summary>
    [ObservableProperty]
    private bool _useCloudVoice;

    // Speaking the child's own questions: hold-to-talk, transcribed by the cloud AI.
    private IRecordingSession? _recording;

    private IReadOnlyList<byte[]> _currentPageBytes;
    private string? _currentOcrText;
    private IReadOnlyList<string> _pageUrls;
    private static readonly double[] SpeechRates;

    /// <summary>True while the child is holding the talk button and being recorded.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isListening;

    /// <summary>The saved sessions, newest first.</summary>
    public ObservableCollection<WorksheetHistoryItem> History { get; } = [];

    /// <summary>The current conversation, in order.</summary>
    public ObservableCollection<WorksheetChatItem> Messages { get; } = [];

    /// <summary>
    /// Every command that must not run during a load or a reply is re-checked whenever this flips.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(AddPagesToSessionCommand))] [NotifyCanExecuteChangedFor(nameof(BeginAddPagesCommand)), NotifyCanExecuteChangedFor(nameof(StartFromPendingPagesCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesFromFilesCommand)), NotifyCanExecuteChangedFor(nameof(StartFromCameraCommand)), NotifyCanExecuteChangedFor(nameof(SendCommand)), NotifyCanExecuteChangedFor(nameof(AddPageFromCameraCommand)), NotifyCanExecuteChangedFor(nameof(StartFromFileCommand))] private bool _isBusy;
    [ObservableProperty] private string? _busyMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _cameraAccessDenied;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStartPanelVisible)), NotifyPropertyChangedFor(nameof(IsSessionPanelVisible)), NotifyPropertyChangedFor(nameof(IsStartOrTrayVisible))]
    [NotifyCanExecuteChangedFor(nameof(BeginAddPagesCommand))] [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _hasActiveSession;
    /// <summary>Whether the signed-in family owns the active session — others see it as read-only.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BeginAddPagesCommand))]
    private bool _isSessionOwner;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _childInput = "";
    [ObservableProperty] private string? _currentTitle;
    [ObservableProperty] private ImageSource? _pageImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageLabel))] private int _activePageIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageLabel)), NotifyPropertyChangedFor(nameof(HasMultiplePages))]
    private int _pageCount;
    [ObservableProperty] private string? _pageNotice;
    [ObservableProperty] private string? _saveNotice;

    /// <summary>
    /// Times how long the child spends on the worksheet task.
    /// </summary>
    private readonly ScreenUsageTimer _worksheetTask;

    /// <summary>True when no session is loaded — start with text, the camera, or a saved family worksheet.</summary>
    public bool IsStartPanelVisible => !HasActiveSession;
    /// <summary>True once a session is loaded — the thread and composer replace the start form.</summary>
    public bool IsSessionPanelVisible => HasActiveSession;
    /// <summary>True while the start panel or the page tray is shown.</summary>
    public bool IsStartOrTrayVisible => !HasActiveSession || IsTrayVisible;
    /// <summary>True while pages are being gathered or wait in the tray.</summary>
    public bool IsTrayVisible => IsBuildingPages || HasPendingPages;

    public bool HasMultiplePages => PageCount > 1;
    /// <summary>
    /// ActivePageIndex is zero-based and shown one-based. No pages gives an empty label rather than
    /// "Page 1 of 0".
    /// </summary>
    public string PageLabel => PageCount == 0 ? string.Empty : $"Page {ActivePageIndex + 1} of {PageCount}";
    public IReadOnlyList<string> PageUrls => _pageUrls;

    /// <summary>
    /// Building pages re-checks the tray commands and the panel visibility together, so the start
    /// form and the tray stay in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStartPanelVisible)), NotifyPropertyChangedFor(nameof(IsSessionPanelVisible)), NotifyPropertyChangedFor(nameof(IsStartOrTrayVisible)), NotifyPropertyChangedFor(nameof(IsTrayVisible)), NotifyCanExecuteChangedFor(nameof(AddPagesToSessionCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesFromFilesCommand)), NotifyCanExecuteChangedFor(nameof(StartFromPendingPagesCommand)), NotifyCanExecuteChangedFor(nameof(AddPageFromCameraCommand))]
    private bool _isBuildingPages;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingPages)), NotifyPropertyChangedFor(nameof(IsTrayVisible)), NotifyPropertyChangedFor(nameof(IsStartOrTrayVisible)), NotifyPropertyChangedFor(nameof(PendingPagesText)), NotifyCanExecuteChangedFor(nameof(AddPageFromCameraCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesFromFilesCommand)), NotifyCanExecuteChangedFor(nameof(StartFromPendingPagesCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesToSessionCommand))]
    private int _pendingPageCount;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddPagesFromFilesCommand)), NotifyCanExecuteChangedFor(nameof(AddPageFromCameraCommand)), NotifyPropertyChangedFor(nameof(PendingPagesText))]
    private int _pendingPageBaseCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PendingPagesText)), NotifyCanExecuteChangedFor(nameof(StartFromPendingPagesCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesToSessionCommand))]
    private bool _isAddingToSession;
    [ObservableProperty] private string? _pendingPagesNotice;
    /// <summary>The pages waiting in the tray, in order.</summary>
    public ObservableCollection<PendingWorksheetPage> PendingPages { get; } = [];
    /// <summary>Whether any pages are waiting to be added.</summary>
    public bool HasPendingPages => PendingPageCount > 0;
    /// <summary>Encourages building the worksheet up — "Page 2 of ~8 added".</summary>
    public string PendingPagesText => HasActiveSession ? $"Page {PendingPageBaseCount + 1} of ~{PendingPageBaseCount + PendingPageCount} added" : $"Page {PendingPageCount} of ~{PendingPageCount}";
    /// <summary>
    /// Session pages count against the limit only while a session is loaded. With a limit of 8, 3
    /// session pages and 2 pending, room is 3.
    /// </summary>
    private int PendingRoom => WorksheetPageLimits.MaxPages - (HasActiveSession ? PendingPageBaseCount : 0) - PendingPageCount;
    /// <summary>
    /// During an active session this needs at least one page already in the tray. With no session
    /// it only checks the tray against the limit.
    /// </summary>
    private bool CanAddPendingPage => (HasActiveSession ? PendingPageCount > 0 : PendingPageCount < WorksheetPageLimits.MaxPages) && !IsBusy && !IsAddingToSession && PendingRoom > 0;
    /// <summary>
    /// Unlike the file path, the camera can add the first page to an empty tray during a session.
    /// </summary>
    private bool CanAddPendingPageFromCamera => !IsBusy && !IsAddingToSession && PendingRoom > 0;
    private bool CanStartFromPendingPages => HasActiveSession ? PendingPages.Count > 0 : PendingPageCount > 0;

    [RelayCommand(CanExecute = nameof(CanBeginAddPages))]
    private void BeginAddPages()
    {
        IsBuildingPages = true;
        // The prompt depends on whether pages go into the loaded session or start a new one.
        PendingPagesNotice = HasActiveSession ? "Add more pages to this worksheet." : "Add pages — text photos work best.";
    }

    [RelayCommand]
    private void BeginMultiPage()
    {
        IsBuildingPages = true;
        PendingPagesNotice = "Add pages — text photos read best.";
    }

    [RelayCommand]
    private void CancelMultiPage() => ClearPendingPages();

    private void ClearPendingPages()
    {
        PendingPageCount = 0;
        PendingPageBaseCount = 0;
        // Thumbnails are disposed before Clear, because afterwards the tray holds no references to
        // them.
        foreach (var pending in PendingPages) pending.Preview = null;
        PendingPages.Clear();
        IsBuildingPages = false;
        PendingPagesNotice = null;
    }

    private void AppendPages(IReadOnlyList<WorksheetPageSource> incoming, string? notice = null)
    {
        // An empty batch returns early, so building mode and the current notice stay as they were.
        if (incoming.Count == 0) return;

        // Each new page lands past the active session's last page when one's loaded,
        // otherwise past whatever's already pending in the tray.
        int baseline = HasActiveSession ? PendingPageBaseCount : 0;
        // Clamping start at the limit keeps MaxPages - start from going negative, so take is never
        // below zero. With 3 session pages, 2 pending, 6 incoming and a limit of 8, start is 5 and
        // take is 3.
        var start = Math.Min(WorksheetPageLimits.MaxPages, baseline + PendingPageCount);
        // Incoming pages past the room left are dropped without notice; only the first take are
        // wrapped and added.
        var take = Math.Min(incoming.Count, WorksheetPageLimits.MaxPages - start);
        for (int i = 0; i < take; i++)
        {
            PendingPages.Add(new PendingWorksheetPage { Source = incoming[i] });
        }

        // Leaving building mode here also refreshes the panel visibility and the page commands
        // that depend on it.
        IsBuildingPages = false;
        PendingPageCount = start + take;
        PendingPagesNotice = notice;
        // This renumbers the tray and sets PendingPageCount from the tray's own count, replacing
        // the value set just above.
        RefreshPendingPageOrder();
    }

    /// <summary>Moves a pending page up or down, then puts every label back in reading order.</summary>
    public void MovePendingPage(PendingWorksheetPage page, int delta)
    {
        var target = PendingPages.IndexOf(page) + delta;
        // A move that would land outside the tray is ignored, so the first page can't go up and
        // the last can't go down.
        if (target < 0 || target >= PendingPages.Count) return;
        PendingPages.Move(PendingPages.IndexOf(page), target);
        RefreshPendingPageOrder();
    }

    /// <summary>Takes a page out of the tray and frees its thumbnail.</summary>
    public void RemovePendingPage(PendingWorksheetPage page)
    {
        // Remove returns false for a page not in the tray, so its thumbnail is only disposed once,
        // by whoever removed it.
        if (!PendingPages.Remove(page)) return;
        page.Preview = null;
        RefreshPendingPageOrder();
        // Emptying the tray by removal also resets the base count and leaves building mode, just
        // as cancelling does.
        if (PendingPages.Count == 0) ClearPendingPages();
    }

    private void RefreshPendingPageOrder()
    {
        // Numbers continue after the session's pages, so with 3 session pages the tray reads 4, 5
        // and so on.
        for (int i = 0; i < PendingPages.Count; i++) (PendingPages[i].Index, PendingPages[i].NumberOffset) = (i, PendingPageBaseCount);
        PendingPageCount = PendingPages.Count;
    }

    /// <summary>Releases every page thumbnail at once.</summary>
    public void ReleasePreviews()
    {
        // This drops the thumbnails but leaves the entries in the tray.
        foreach (var pending in PendingPages) pending.Preview = null;
    }

    public ExplainWorksheetViewModel(
        IWorksheetRepository worksheets,
        IWorksheetTutorService tutor,
        IWorksheetSettingsService settings,
        IAuthService auth,
        IFilePickerService filePicker,
        IOcrRouter ocrRouter,
        IImageCaptureService imageCapture,
        IPdfImportService pdfImport,
        IAppSettingsLauncher appSettings,
        IVelbelorTelemetry telemetry,
        ILogger<ExplainWorksheetViewModel> logger,
        ITextToSpeechService tts,
        IAudioService audio,
        IListenPermissionGate listenGate,
        IAiConsentGate consentGate,
        IAiConsentResolver consentResolver,
        IAiConsentRefusalLog consentRefusalLog,
        ICloudTranscriber transcriber,
        ICloudTtsService cloudTts,
        ICloudAudioPlayer cloudAudio,
        IAskJasSettings voiceSettings,
        IBlobStorageService blobs)
    {
        _worksheets = worksheets;
        _tutor = tutor;
        _settings = settings;
        _auth = auth;
        _filePicker = filePicker;
        _ocrRouter = ocrRouter;
        _imageCapture = imageCapture;
        _pdfImport = pdfImport;
        _appSettings = appSettings;
        _telemetry = telemetry;
        _logger = logger;
        _tts = tts;
        _audio = audio;
        _listenGate = listenGate;
        _consentGate = consentGate;
        _consentResolver = consentResolver;
        _consentRefusalLog = consentRefusalLog;
        _transcriber = transcriber;
        _cloudTts = cloudTts;
        _cloudAudio = cloudAudio;
        _voiceSettings = voiceSettings;
        _blobs = blobs;
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _worksheetTask = new ScreenUsageTimer();
        _currentPageBytes = [];
        _pageUrls = [];
    }

    /// <summary>The open session; null before one is started or opened.</summary>
    private Guid? _sessionId;

    /// <summary>"140 wpm".</summary>
    public string SpeechRateLabel => $"{SpeechRate:0} wpm";

    /// <summary>Adding pages needs room left and, in a loaded session, that the family owns it.</summary>
    private bool CanBeginAddPages => !IsBusy && (!HasActiveSession || IsSessionOwner) && PendingRoom > 0;

    private bool CanStart => !IsBusy && !IsBuildingPages;

    private bool CanSend => HasActiveSession && IsSessionOwner && !IsBusy && !IsListening && !string.IsNullOrWhiteSpace(ChildInput);

    private bool CanAddPagesToSession => HasActiveSession && PendingPages.Count > 0 && !IsBusy && !IsAddingToSession;

    public void ReleasePreviewImage()
    {
        PageImage = null;
        ReleasePreviews();
    }

    public void RestorePreviewImage() => _ = ShowPageAsync(ActivePageIndex);

    partial void OnActivePageIndexChanged(int value) => _ = ShowPageAsync(value);

    private async Task ShowPageAsync(int index)
    {
        if (index < 0 || index >= _currentPageBytes.Count || _currentPageBytes[index].Length == 0)
        {
            PageImage = null;
            return;
        }
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        await image.SetSourceAsync(new MemoryStream(_currentPageBytes[index]).AsRandomAccessStream());
        PageImage = image;
    }

    private static async Task<WorksheetPageSource> ReadPageAsync(string path) =>
        new(await File.ReadAllBytesAsync(path), null, false);

    /// <summary>Starts a worksheet from one picked photo.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartFromFileAsync()
    {
        var picked = await _filePicker.PickImagesAsync();
        if (picked is not { Count: > 0 }) return;
        await StartSessionAsync([await ReadPageAsync(picked[0])]);
    }

    /// <summary>Starts a worksheet from a camera photo.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartFromCameraAsync()
    {
        var path = await _imageCapture.CaptureAsync();
        if (path is null) return;
        await StartSessionAsync([await ReadPageAsync(path)]);
    }

    [RelayCommand(CanExecute = nameof(CanAddPendingPage))]
    private async Task AddPagesFromFilesAsync()
    {
        var picked = await _filePicker.PickImagesAsync();
        if (picked is not { Count: > 0 }) return;
        var pages = new List<WorksheetPageSource>();
        foreach (var path in picked) pages.Add(await ReadPageAsync(path));
        AppendPages(pages);
    }

    [RelayCommand(CanExecute = nameof(CanAddPendingPageFromCamera))]
    private async Task AddPageFromCameraAsync()
    {
        var path = await _imageCapture.CaptureAsync();
        if (path is null) return;
        AppendPages([await ReadPageAsync(path)]);
    }

    /// <summary>Starts a worksheet from the pages in the tray (or adds them to the loaded one).</summary>
    [RelayCommand(CanExecute = nameof(CanStartFromPendingPages))]
    private Task StartFromPendingPagesAsync() => HasActiveSession
        ? AddPagesToSessionAsync()
        : StartSessionAsync(PendingPages.Select(p => p.Source).ToList());

    /// <summary>Adds the tray's pages to the loaded worksheet and asks the tutor about the first of them.</summary>
    [RelayCommand(CanExecute = nameof(CanAddPagesToSession))]
    private async Task AddPagesToSessionAsync()
    {
        IsAddingToSession = true;
        try
        {
            var first = _currentPageBytes.Count;
            var added = PendingPages.Select(p => p.Source.Bytes ?? []).ToList();
            await _worksheets.AddPagesAsync(_sessionId!.Value, added.Select((bytes, i) => new WorksheetPageImage
            {
                Stream = new MemoryStream(bytes),
                LocalPath = $"page-{first + i + 1}.jpg",
            }).ToList());
            _currentPageBytes = [.. _currentPageBytes, .. added];
            PageCount = _currentPageBytes.Count;
            ClearPendingPages();
            ActivePageIndex = first;
            await RunTutorTurnAsync(null);
        }
        finally
        {
            IsAddingToSession = false;
        }
    }

    /// <summary>Puts the typed text in the tray as a page of its own.</summary>
    [RelayCommand]
    private Task AddAsPageAsync()
    {
        var text = ChildInput.Trim();
        if (text.Length == 0) return Task.CompletedTask;
        ChildInput = "";
        AppendPages([new WorksheetPageSource(null, text, true)]);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves page <paramref name="pageIndex"/>'s photo as a one-page PDF. Its preview is cleared
    /// once the move succeeds and shown again when it fails.
    /// </summary>
    public async Task LoadPageAsPdfAsync(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _currentPageBytes.Count || _currentPageBytes[pageIndex].Length == 0) return;
        PageImage = null;
        try
        {
            using var bitmap = SkiaSharp.SKBitmap.Decode(_currentPageBytes[pageIndex]);
            var path = await _filePicker.SaveFileAsync($"{CurrentTitle ?? "Worksheet"} page {pageIndex + 1}.pdf", [".pdf"]);
            if (bitmap is null || path is null)
            {
                RestorePreviewImage();
                return;
            }
            await using (var output = File.Create(path))
            using (var document = SkiaSharp.SKDocument.CreatePdf(output))
            {
                document.BeginPage(bitmap.Width, bitmap.Height).DrawBitmap(bitmap, 0, 0);
                document.EndPage();
            }
            SaveNotice = $"Page {pageIndex + 1} saved as {path}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving a worksheet page as a PDF failed");
            ErrorMessage = "Couldn't save the page as a PDF.";
            RestorePreviewImage();
        }
    }

    /// <summary>Sends the child's question and shows the tutor's answer.</summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        var text = ChildInput.Trim();
        ChildInput = "";
        Messages.Add(new WorksheetChatItem(false, "You", text));
        await RunTutorTurnAsync(text);
    }

    /// <summary>Creates the session from the pages, then lets the tutor look at it first.</summary>
    private async Task StartSessionAsync(IReadOnlyList<WorksheetPageSource> pages)
    {
        if (pages.Count == 0) return;
        IsBusy = true;
        BusyMessage = "Looking at the worksheet…";
        ErrorMessage = null;
        try
        {
            var images = pages.Select((p, i) => new WorksheetPageImage
            {
                Stream = new MemoryStream(p.Bytes ?? []),
                LocalPath = $"page-{i + 1}.jpg",
            }).ToList();
            var session = await _worksheets.CreateSessionAsync(images, pages[0].Text);
            _currentPageBytes = pages.Select(p => p.Bytes ?? []).ToList();
            ClearPendingPages();
            ShowSession(session);
            _worksheetTask.Open(DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Starting a worksheet failed");
            ErrorMessage = "Couldn't start the worksheet. Check the connection and try again.";
            return;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = null;
        }
        await RunTutorTurnAsync(null);
        await LoadHistoryAsync();
    }

    private void ShowSession(WorksheetSession session)
    {
        _sessionId = session.Id;
        _currentOcrText = session.OcrText;
        CurrentTitle = session.Title;
        Messages.Clear();
        PageCount = _currentPageBytes.Count;
        ActivePageIndex = 0;
        _ = ShowPageAsync(0);
        HasActiveSession = true;
        IsSessionOwner = true;
    }

    /// <summary>Stores the child's message (when there is one) and the tutor's reply to the whole conversation so far.</summary>
    private async Task RunTutorTurnAsync(string? childText)
    {
        if (_sessionId is not { } sessionId) return;
        IsBusy = true;
        BusyMessage = "Thinking…";
        ErrorMessage = null;
        try
        {
            if (childText is not null)
                await _worksheets.AddMessageAsync(sessionId, WorksheetRole.Student, childText);
            var style = await _settings.GetHelpStyleAsync();
            var history = await _worksheets.GetMessagesAsync(sessionId);
            var page = ActivePageIndex < _currentPageBytes.Count ? _currentPageBytes[ActivePageIndex] : [];
            var reply = await _tutor.AskAsync(page, _currentOcrText, style,
                System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, history);
            await _worksheets.AddMessageAsync(sessionId, WorksheetRole.Tutor, reply);
            Messages.Add(new WorksheetChatItem(true, "Tutor", reply));
            if (SpeakReplies) _ = SpeakReplyAsync(reply);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The worksheet tutor did not answer");
            ErrorMessage = "The tutor couldn't answer just now. Please try again.";
        }
        finally
        {
            IsBusy = false;
            BusyMessage = null;
        }
    }

    partial void OnSpeakRepliesChanged(bool value)
    {
        if (!value) _speakCts?.Cancel();
    }

    /// <summary>Reads a tutor reply aloud in the cloud voice when chosen, else in the device voice at the chosen rate, taking the 140 wpm default as the voice's natural pace.</summary>
    private async Task SpeakReplyAsync(string reply)
    {
        _speakCts?.Cancel();
        var cts = _speakCts = new CancellationTokenSource();
        IsSpeaking = true;
        try
        {
            if (UseCloudVoice && _cloudTts.IsConfigured)
                await _cloudAudio.PlayAsync(await _cloudTts.SynthesizeAsync(reply, _tutorVoiceId ?? string.Empty, cts.Token), cts.Token);
            else
                await _tts.SpeakAsync(reply, _tutorVoiceId ?? string.Empty, SpeechRate / 140, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading a tutor reply aloud failed");
        }
        finally
        {
            if (_speakCts == cts) IsSpeaking = false;
        }
    }

    /// <summary>Refills the saved worksheets, newest first.</summary>
    public async Task LoadHistoryAsync()
    {
        try
        {
            var sessions = await _worksheets.GetAllSessionsAsync();
            History.Clear();
            foreach (var session in sessions.OrderByDescending(s => s.UpdatedAt))
                History.Add(new WorksheetHistoryItem(session.Id, session.Title,
                    session.UpdatedAt.ToLocalTime().ToString("d MMM yyyy"), session));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading saved worksheets failed");
            ErrorMessage = "Couldn't load your saved worksheets.";
        }
    }

    /// <summary>Opens a saved worksheet with its conversation and its page photos from storage.</summary>
    public async Task OpenHistoryItemAsync(Guid sessionId)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (await _worksheets.GetSessionByIdAsync(sessionId) is not { } session) return;
            var paths = session.PageImagePaths ?? (session.ImagePath is { } one ? [one] : []);
            var pages = new List<byte[]>();
            foreach (var path in paths)
            {
                await using var stored = await _blobs.DownloadAsync(path);
                var bytes = new MemoryStream();
                await stored.CopyToAsync(bytes);
                pages.Add(bytes.ToArray());
            }
            _currentPageBytes = pages;
            ShowSession(session);
            foreach (var message in await _worksheets.GetMessagesAsync(sessionId))
                Messages.Add(new WorksheetChatItem(message.Role == WorksheetRole.Tutor,
                    message.Role == WorksheetRole.Tutor ? "Tutor" : "You", message.Content));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening a saved worksheet failed");
            ErrorMessage = "Couldn't open that worksheet.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Deletes the open worksheet and goes back to the start panel.</summary>
    public async Task DeleteWorksheetAsync()
    {
        if (_sessionId is not { } sessionId) return;
        try
        {
            await _worksheets.DeleteSessionAsync(sessionId);
            _sessionId = null;
            _currentPageBytes = [];
            Messages.Clear();
            PageCount = 0;
            PageImage = null;
            HasActiveSession = false;
            _worksheetTask.Close(DateTimeOffset.UtcNow);
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Deleting a worksheet failed");
            ErrorMessage = "Couldn't delete the worksheet.";
        }
    }
}
