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
using AlmeBex.Core.CloudBackend.Common;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Worksheets;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives Explain a Worksheet (Phase 3a): pick a photo, the model ASSESSES it first, and only then helps, following the child's level.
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

    // Narration voice (Phase 3d): the assistant's voice. Reads aloud on-device by default, or the cloud neural
    // voice when parents allow it (Phase 3c-3).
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

    // Speaking the child's own questions (Phase 3e): hold-to-talk, transcribed by the cloud AI.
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
    /// <summary>Whether the signed-in family owns the active session (Phase 5 B) — others see it as read-only.</summary>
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
    public bool IsStartOrTrayVisible => !HasActiveSession;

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
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStartPanelVisible)), NotifyPropertyChangedFor(nameof(IsSessionPanelVisible)), NotifyPropertyChangedFor(nameof(IsStartOrTrayVisible)), NotifyCanExecuteChangedFor(nameof(AddPagesToSessionCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesFromFilesCommand)), NotifyCanExecuteChangedFor(nameof(StartFromPendingPagesCommand)), NotifyCanExecuteChangedFor(nameof(AddPageFromCameraCommand))]
    private bool _isBuildingPages;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingPages)), NotifyPropertyChangedFor(nameof(PendingPagesText)), NotifyCanExecuteChangedFor(nameof(AddPageFromCameraCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesFromFilesCommand)), NotifyCanExecuteChangedFor(nameof(StartFromPendingPagesCommand)), NotifyCanExecuteChangedFor(nameof(AddPagesToSessionCommand))]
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
    private bool CanAddPendingPage => (HasActiveSession ? PendingPageCount > 0 : PendingPageCount < WorksheetPageLimits.MaxPages) && !IsBusy && !IsBuildingPages && !IsAddingToSession && PendingRoom > 0;
    /// <summary>
    /// Unlike the file path, the camera can add the first page to an empty tray during a session.
    /// </summary>
    private bool CanAddPendingPageFromCamera => !IsBusy && !IsBuildingPages && !IsAddingToSession && PendingRoom > 0;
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
        foreach (var pending in PendingPages) pending.PageImage.Dispose();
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
            PendingPages.Add(new PendingWorksheetPage(incoming[i]));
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
        page.PageImage.Dispose();
        RefreshPendingPageOrder();
        // Emptying the tray by removal also resets the base count and leaves building mode, just
        // as cancelling does.
        if (PendingPages.Count == 0) ClearPendingPages();
    }

    private void RefreshPendingPageOrder()
    {
        // Numbers continue after the session's pages, so with 3 session pages the tray reads 4, 5
        // and so on.
        for (int i = 0; i < PendingPages.Count; i++) PendingPages[i].Number = PendingPageBaseCount + i + 1;
        PendingPageCount = PendingPages.Count;
    }

    /// <summary>Releases every page thumbnail at once.</summary>
    public void ReleasePreviews()
    {
        // This disposes the thumbnails but leaves the entries in the tray.
        foreach (var pending in PendingPages) pending.PageImage.Dispose();
    }
}
