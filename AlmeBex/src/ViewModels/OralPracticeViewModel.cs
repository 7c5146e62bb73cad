using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Windows.Media.Core;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Audio;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.CloudBackend.Reading;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Services;
using AlmeBex.Services;
using AlmeBex.Services.Voice;
using ZenModels = AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives the one-on-one oral conversation with the AI tutor (spec §17.3, §19.9): it loads
/// which readings the learner can discuss, runs the picture → listen → answer rungs with
/// <see cref="IHostedAssistantService.SendOralTurnAsync"/>, plays each reply through the
/// voice system with a picked voice, shows the transcript plus the visualised grammar
/// (§19.6) and typed-English help (§19.7), and saves the whole conversation when the learner
/// is sure.
/// </summary>
public partial class OralPracticeViewModel : ObservableObject
{
    /// <summary>The mode recorded on saved conversations — distinct from writing's reports.</summary>
    private const string Mode = "oral";

    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IOralSessionRepository _oral;
    private readonly IHostedAssistantService _assistant;
    private readonly IAuthService _auth;
    private readonly OralTurnCapture _capture;
    private readonly ILogger<OralPracticeViewModel> _logger;
    private readonly ITextToSpeechService? _tts;
    private readonly IReadAloudSettings? _readAloud;
    private readonly ILanguageService? _language;
    private readonly IConnectivity? _connectivity;
    private readonly IRecordingUploadPreparer? _uploadPreparer;
    private readonly IAudioService? _audio;
    private readonly IBlobStorageService? _blobs;
    private readonly IOralFeedbackService? _feedback;
    private readonly ISessionRepository? _sessions;

    private readonly IAiConsentGate? _consentGate;
    private readonly IAiConsentResolver? _consentResolver;
    private readonly IAiConsentRefusalLog? _consentRefusalLog;

    public ObservableCollection<Book> BookOptions { get; } = new();
    public ObservableCollection<PageOption> PageOptions { get; } = new();
    public ObservableCollection<RungOption> RungOptions { get; } = new();

    private bool? _rungLabelsChinese;

    public ObservableCollection<OralTurnVm> Turns { get; } = new();
    public ObservableCollection<OralSessionVm> History { get; } = new();

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? speechNotice;
    [ObservableProperty] private bool isSetup = true;
    [ObservableProperty] private bool isConversation;
    [ObservableProperty] private bool isFinished;
    [ObservableProperty] private bool isSpeaking;
    [ObservableProperty] private bool isCapturing;
    [ObservableProperty] private bool isThinking;
    [ObservableProperty] private bool isOffline;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart)), NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private Book? selectedBook;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyPropertyChangedFor(nameof(CanStart))]
    private PageOption? selectedPage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsExamRungSelected))]
    private RungOption? selectedRung;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenHistoryCommand))]
    private OralSessionVm? selectedHistory;

    [ObservableProperty] private bool canOpenReport;

    /// <summary>Raised when the learner asks to open a saved conversation's record.</summary>
    public event EventHandler<OralSessionReportRequest>? OpenReportRequested;

    /// <summary>
    /// No live-gloss setting exists, so the live gloss stays off.
    /// </summary>
    public bool ShowGlossLive => false;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasSpeechNotice => !string.IsNullOrWhiteSpace(SpeechNotice);
    public bool HasHistory => History.Count > 0;
    public bool CanStart => SelectedBook is not null && SelectedPage is not null;
    /// <summary>
    /// Talking also needs the capture to be available on this device, besides an idle conversation.
    /// </summary>
    public bool CanTalk => IsConversation && !IsBusy && !IsSpeaking && _capture.IsAvailable;
    public bool IsExamRungSelected => OralRung.IsExam(SelectedRung?.Rung);
    public bool CanUseHelp => IsConversation && !IsBusy && _capture.SupportsTypedMessage;
    /// <summary>
    /// English help is offered only when the language service reports a recognition locale.
    /// </summary>
    public bool OffersEnglishHelp => !string.IsNullOrWhiteSpace(_language?.EffectiveTag);
    public string TalkLabel => IsCapturing ? "Listening…" : "Speak";

    /// <summary>Refreshes everything that depends on whose turn it is.</summary>
    private void RaiseTurnState()
    {
        OnPropertyChanged(nameof(CanTalk));
        OnPropertyChanged(nameof(CanUseHelp));
        OnPropertyChanged(nameof(TalkLabel));
        OnPropertyChanged(nameof(CanReadAloud));
        TalkCommand.NotifyCanExecuteChanged();
    }

    private OralRung _rung = OralRung.GettingAround;
    private string? _pageText;
    private string? _conversationId;
    private Guid? _sessionId;
    private string? _targetLanguage;
    private int _nextTurnIndex;
    private OralTurnVm? _lastJas;
    private IOralCaptureSession? _captureSession;
    private CancellationTokenSource? _speakCts;
    private string? _voiceId;   // the Japanese tutor's voice
    private string? _englishVoiceId;

    // Local read-aloud assessment (§17.2, §19.8): the learner reads the open reading aloud
    // to our own speech recogniser and we score the words — no AI voice, no new cost.
    private Book? _readBook;
    private Page? _readPage;
    private IOralCaptureSession? _readCapture;
    private DateTimeOffset _readStartedAt;
    private CancellationTokenSource? _clockCts;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanReadAloud))]
    private bool isReadingAloud;

    [ObservableProperty] private string? passageText;

    /// <summary>True while listening for the learner's read; CanReadAloud reads the inverse so the
    /// single button flips from "read aloud" to "finish" without an ambiguous paired label.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReadAloudLabel)), NotifyPropertyChangedFor(nameof(CanReadAloud))]
    private bool isReadCapturing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanReadAloud))]
    private bool isScoringRead;

    /// <summary>Single timer driving both clocks: total session time and how long this picture has.</summary>
    [ObservableProperty] private string? readClockText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReadResult)), NotifyPropertyChangedFor(nameof(CanReadAloud))]
    private string? readResultText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAnswerClock))] private string? answerClockText;

    public bool HasReadResult => !string.IsNullOrWhiteSpace(ReadResultText);
    public bool HasAnswerClock => !string.IsNullOrWhiteSpace(AnswerClockText);

    public bool CanReadAloud => IsConversation && !IsBusy && !IsSpeaking && !IsReadCapturing && !IsScoringRead;

    public string ReadAloudLabel => IsReadCapturing ? "I'm done — listen back" : "Read this text aloud";

    // Video of real Japanese situations students watch and talk about in English (§17.2,
    // §19.10) instead of writing answers. Picked from the device, attached to a saved
    // conversation, and kept on the device so replays cost nothing.
    private readonly IOralVideoRepository _videos;
    private readonly IFilePickerService _picker;
    private readonly IVideoCaptureService _videoCapture;
    private readonly IAppSettingsLauncher _appSettings;
    private OralVideoClip? _watchClip;          // the clip playing, to find its local file by id
    private string? _pickedVideoPath;           // a just-picked / just-recorded video awaiting a title
    private bool _pickedIsRecording;            // whether the picked video is a recording (not a file)

    public ObservableCollection<VideoOption> VideoOptions { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRemoveVideo))]
    private VideoOption? selectedVideo;

    [ObservableProperty] private bool isImportingVideo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRemoveVideo)), NotifyPropertyChangedFor(nameof(CanSaveVideo))]
    private bool isUploadingVideo;
    [ObservableProperty] private string? pickedVideoText;
    [ObservableProperty] private string? newVideoTitle;
    [ObservableProperty] private string? newVideoDescription;

    /// <summary>A short video outcome shown on the panel — how the video gets here, never an error alert.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasVideoMessage))]
    private string? videoMessage;

    [ObservableProperty] private bool isWatchingVideo;
    [ObservableProperty] private MediaSource? videoSource;

    /// <summary>Whether recording is offered here. Decided once, up front, by the platform; the app never probes it to discover the wiring.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRecordVideo)), NotifyPropertyChangedFor(nameof(ShowRecordUnavailable))]
    private OralVideoRecordAvailability recordAvailability;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRecordVideo))] private bool isRecordingVideo;

    /// <summary>
    /// Video management needs a book and a page, and no other video action or busy state in
    /// progress.
    /// </summary>
    public bool CanManageVideos => CanStart && !IsBusy && !IsWatchingVideo && !IsImportingVideo && !IsRecordingVideo;
    public bool CanRemoveVideo => CanManageVideos && SelectedVideo is not null && !IsUploadingVideo;
    /// <summary>
    /// An empty title counts as present, so a recording with its empty default title can still be
    /// saved.
    /// </summary>
    public bool CanSaveVideo => IsImportingVideo && PickedVideoText is not null && NewVideoTitle is not null && !IsUploadingVideo;
    public bool HasVideoMessage => !string.IsNullOrWhiteSpace(VideoMessage);

    public bool CanRecordVideo => IsImportingVideo && !IsUploadingVideo && RecordAvailability == OralVideoRecordAvailability.Available;

    /// <summary>Whether the Record button appears at all: on platforms that can do it, and not on a desktop that cannot (§17.2).</summary>
    public bool ShowRecordButton => IsImportingVideo && RecordAvailability != OralVideoRecordAvailability.DesktopWithoutCamera;

    /// <summary>On a phone or web: the system camera app did not answer — said calmly, with the form still there to pick a file instead (§17.2).</summary>
    public bool ShowRecordUnavailable => IsImportingVideo && RecordAvailability == OralVideoRecordAvailability.UnavailableOnThisDevice;
    [ObservableProperty] private bool showVideoOpenSettings;

    /// <summary>
    /// Hands off to the system camera app to record an authentic situation clip (spec §17.2):
    /// no fake camera, and on a desktop a clear message instead of a broken button (§16.3).
    /// When the camera does not return a clip, the system picker is offered instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageVideos))]
    private async Task RecordVideoAsync()
    {
        // On a desktop without a camera, the state is left untouched and only the message is set.
        if (RecordAvailability == OralVideoRecordAvailability.DesktopWithoutCamera)
        {
            SafeSet(() => VideoMessage = OralVideoMessages.DesktopRecordingUnavailable);
            return;
        }

        SafeSet(() =>
        {
            ErrorMessage = null;
            VideoMessage = null;
            IsRecordingVideo = true;
        });

        try
        {
            var recorded = await _videoCapture.CaptureVideoAsync();

            // Only a returned clip with a path opens the form, and it starts with an empty title.
            if (recorded.Outcome == OralVideoCaptureOutcome.Returned && recorded.Path is not null)
            {
                OpenImportForm(recorded.Path, recorded: true, pickedText: OralVideoMessages.Recorded, defaultTitle: string.Empty);
                return;
            }
            if (recorded.Outcome == OralVideoCaptureOutcome.UnavailableDesktop)
            {
                SafeSet(() => VideoMessage = OralVideoMessages.DesktopRecordingUnavailable);
                return;
            }
        }
        catch (PlatformNotSupportedException ex)
        {
            _logger.LogInformation(ex, "Video capture not available on this platform");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recording a situation video failed");
        }
        finally
        {
            // This runs on the early returns too, so the recording flag never stays set.
            SafeSet(() => IsRecordingVideo = false);
        }

        // Every outcome other than a returned clip or a desktop refusal falls through to here: the
        // system picker is shown on the UI thread.
        string? picked = null;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                picked = await _picker.PickVideoAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Recording a situation video failed: platform camera");
            }
        });

        // A picked file opens the form, titled after the file; with none, the message says the camera did not open.
        if (picked is not null)
        {
            OpenImportForm(picked, recorded: false, pickedText: Path.GetFileName(picked), defaultTitle: Path.GetFileNameWithoutExtension(picked));
            return;
        }
        SafeSet(() => VideoMessage = OralVideoMessages.CameraDidNotOpen);
    }

    /// <summary>
    /// Opens the app's settings page when video-sharing permission is missing (§17.2) —
    /// directly; the iOS call runs on the main thread itself.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageVideos))]
    private Task OpenVideoSettingsAsync() => Task.CompletedTask;

    /// <summary>
    /// Shows the form for a just-picked or just-recorded clip: a default title the learner
    /// edits and saves, plus the Save and Cancel buttons. Nothing is uploaded until Save.
    /// </summary>
    private void OpenImportForm(string path, bool recorded, string pickedText, string defaultTitle)
    {
        SafeSet(() =>
        {
            _pickedVideoPath = path;
            _pickedIsRecording = recorded;
            PickedVideoText = pickedText;
            NewVideoTitle = defaultTitle;
            NewVideoDescription = string.Empty;
            ShowVideoOpenSettings = false;
            IsImportingVideo = true;
        });
    }

    [RelayCommand]
    private void CancelVideoImport() => SafeSet(ClearPickedVideo);

    private void ClearPickedVideo()
    {
        // Cancelling deletes the picked or recorded file, and a null path is ignored.
        TryDeleteIfAny(_pickedVideoPath);
        _pickedVideoPath = null;
        PickedVideoText = null;
        NewVideoTitle = null;
        NewVideoDescription = null;
        IsImportingVideo = false;
        ShowVideoOpenSettings = false;
        // Availability goes back to Available, so the next import form offers recording again.
        RecordAvailability = OralVideoRecordAvailability.Available;
        IsRecordingVideo = false;
    }

    /// <summary>
    /// Saves the clip to the account with the chosen title and description (spec §17.2):
    /// the bytes go to blob storage, then the row metadata points at them, and the local
    /// copy is added to the cache so it plays here without a download. The temp pick is
    /// deleted once safely stored.
    /// </summary>
    [RelayCommand]
    private async Task SaveVideoAsync()
    {
        var path = _pickedVideoPath;
        var userId = _auth.CurrentUser?.Id;
        // Without a picked file, a user, blob storage or the session repository, Save does nothing
        // and shows no message.
        if (path is null || userId is not Guid user || _blobs is null || _sessions is null) return;

        SafeSet(() =>
        {
            ErrorMessage = null;
            IsUploadingVideo = true;
        });

        try
        {
            // The stream is closed at the end of this block, before the file is deleted below.
            await using (File.OpenRead(path))
            {
                // A null title is stored as an empty string; a null description is passed through
                // unchanged.
                var clip = await _videos.AddAsync(path, NewVideoTitle ?? string.Empty, NewVideoDescription!, 0);
                if (clip is not null)
                {
                    await LoadVideosAsync();
                    SelectedVideo = VideoOptions.FirstOrDefault(v => v.Clip.Id == clip.Id);
                }
            }

            TryDelete(path);
            SafeSet(ClearPickedVideo);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Uploading the situation video failed");
            SafeSet(() => ErrorMessage = OralVideoMessages.VideoCouldNotSave);
        }
        finally
        {
            SafeSet(() => IsUploadingVideo = false);
        }
    }

    /// <summary>Fills <see cref="VideoOptions"/> with the learner's ready situation clips.</summary>
    private async Task LoadVideosAsync()
    {
        var userId = _auth.CurrentUser?.Id;
        // With no signed-in user the list becomes empty instead of failing.
        IReadOnlyList<OralVideoClip> clips = userId is Guid ? await _videos.GetForFamilyAsync() : Array.Empty<OralVideoClip>();

        // The rebuild is queued to the UI thread and not awaited, so this method returns before
        // VideoOptions changes.
        _ = MainThread.InvokeOnMainThreadAsync(() =>
        {
            VideoOptions.Clear();
            // Every reload drops the current video selection.
            SelectedVideo = null;
            foreach (var clip in clips)
            {
                VideoOptions.Add(new VideoOption(clip, ShowDescription(clip) ? $"{clip.Title} — {clip.Description}" : clip.Title ?? string.Empty));
            }
        });
    }

    /// <summary>Whether the label shows this clip's description too (spec §17.2).</summary>
    private static bool ShowDescription(OralVideoClip clip) =>
        !string.IsNullOrWhiteSpace(clip.Description);

    /// <summary>
    /// Removes the selected clip from the account and deletes its local copy. Conversations
    /// that already used it keep their own attachment, imported at the time (spec §17.2).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageVideos))]
    private async Task RemoveVideoAsync()
    {
        var selected = SelectedVideo;
        if (selected is null || _sessions is null) return;

        // A clip that is mid-upload must never be removed — the database row does not exist
        // yet, and removing the local copy would strand an orphan upload with no record.
        if (IsUploadingVideo) return;

        SafeSet(() => ErrorMessage = null);

        try
        {
            await _videos.DeleteAsync(selected.Clip.Id);
            await LoadVideosAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Removing the situation video failed");
            SafeSet(() => ErrorMessage = OralVideoMessages.VideoCouldNotRemove);
        }
    }

    /// <summary>
    /// Shows the system player for the selected clip fullscreen (§16.14 video I/O):
    /// downloaded on the first tap and cached on the device after, so the source is built
    /// here from the cached file rather than pointed at the private bucket.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageVideos))]
    private async Task WatchedVideoAsync()
    {
        var clip = SelectedVideo?.Clip;
        // A second tap while a clip is loading or playing is ignored.
        if (clip is null || _sessions is null || IsWatchingVideo) return;

        // A clip that is mid-upload must never play — the database row does not exist yet.
        if (IsUploadingVideo) return;

        SafeSet(() => ErrorMessage = null);
        _watchClip = clip;
        SafeSet(() => IsWatchingVideo = true);

        try
        {
            var file = await _videos.GetLocalFileAsync(clip, VideoCacheFolder);
            // The Uri constructor needs an absolute path here, and throws for a relative one,
            // which the catch reports.
            var source = MediaSource.CreateFromUri(new Uri(file));

            // The source is queued to the UI thread, not awaited.
            _ = MainThread.InvokeOnMainThreadAsync(() => VideoSource = source);
        }
        catch (Exception ex)
        {
            // On failure the watching flag is cleared, so the video controls become usable again.
            _logger.LogWarning(ex, "Loading the situation video failed");
            SafeSet(() =>
            {
                ErrorMessage = OralVideoMessages.VideoCouldNotPlay;
                IsWatchingVideo = false;
            });
        }
    }

    private void StopVideo()
    {
        // The clip reference is cleared at once; the player is torn down later, on the UI thread.
        _watchClip = null;
        _ = MainThread.InvokeOnMainThreadAsync(() =>
        {
            VideoSource = null;
            IsWatchingVideo = false;
        });
    }

    /// <summary>Selects the reading the learner came from, when it is in the list.</summary>
    public Guid? PreselectBookId
    {
        set
        {
            // A null value is ignored. An id that is not among the loaded books keeps the current
            // selection, so this only works after the books have loaded.
            if (value is not Guid id)
            {
                return;
            }

            foreach (var book in BookOptions)
            {
                if (book.Id == id)
                {
                    SelectedBook = book;
                    return;
                }
            }
        }
    }

    /// <summary>A situation clip the learner has ready to attach, with the label shown for it (§17.2).</summary>
    public sealed record VideoOption(OralVideoClip Clip, string Label);

    /// <summary>A space-free cache folder for video copies the system player can open.</summary>
    private static string VideoCacheFolder =>
        Path.Combine(Path.GetTempPath(), "AlmeBex-video");

    public OralPracticeViewModel(
        IBookRepository books,
        IPageRepository pages,
        IOralSessionRepository oral,
        IHostedAssistantService assistant,
        IAuthService auth,
        OralTurnCapture capture,
        ILogger<OralPracticeViewModel> logger,
        ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null,
        ILanguageService? language = null,
        IConnectivity? connectivity = null,
        IRecordingUploadPreparer? uploadPreparer = null,
        IAudioService? audio = null,
        IBlobStorageService? blobs = null,
        IOralFeedbackService? feedback = null,
        ISessionRepository? sessions = null,
        IOralVideoRepository? videos = null,
        IFilePickerService? picker = null,
        IVideoCaptureService? videoCapture = null,
        IAppSettingsLauncher? appSettings = null,
        IAiConsentGate? consentGate = null,
        IAiConsentResolver? consentResolver = null,
        IAiConsentRefusalLog? consentRefusalLog = null,
        AlmeBex.Core.CloudBackend.Enrichment.ILlmTextService? llm = null)
    {
        _books = books;
        _pages = pages;
        _oral = oral;
        _assistant = assistant;
        _auth = auth;
        _capture = capture;
        _logger = logger;
        _tts = tts;
        _readAloud = readAloud;
        _language = language;
        _connectivity = connectivity;
        _uploadPreparer = uploadPreparer;
        _audio = audio;
        _blobs = blobs;
        _feedback = feedback;
        _sessions = sessions;
        // Missing video services get null objects, so the video code never checks these fields for
        // null.
        _videos = videos ?? throw new ArgumentNullException(nameof(videos));
        _picker = picker ?? NoOpFilePickerService.Instance;
        _videoCapture = videoCapture ?? new NoOpVideoCaptureService();
        _appSettings = appSettings ?? new NoOpAppSettingsLauncher();
        _consentGate = consentGate;
        _consentResolver = consentResolver;
        _consentRefusalLog = consentRefusalLog;
        _llm = llm;

        // The list order sets the picker order, and the first entry, Picture, is the default.
        RungOptions.Add(new RungOption(OralRung.Picture, OralRung.PictureLabel));
        RungOptions.Add(new RungOption(OralRung.Read, OralRung.ReadLabel));
        RungOptions.Add(new RungOption(OralRung.Listen, OralRung.ListenLabel));
        RungOptions.Add(new RungOption(OralRung.Exam, OralRung.ExamLabel));
        SelectedRung = RungOptions[0];

        // IsCapturing is mirrored from the capture, while IsRunning only refreshes the derived
        // flags.
        _capture.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(OralTurnCapture.IsCapturing), StringComparison.Ordinal))
            {
                IsCapturing = _capture.IsCapturing;
                OnPropertyChanged(nameof(CanTalk));
                OnPropertyChanged(nameof(CanUseHelp));
            }
            else if (string.Equals(e.PropertyName, nameof(OralTurnCapture.IsRunning), StringComparison.Ordinal))
            {
                OnPropertyChanged(nameof(CanTalk));
                OnPropertyChanged(nameof(CanUseHelp));
            }
        };
    }

    /// <summary>The learner's answer capture stopped without usable speech: end the capture and say so.</summary>
    private async void OnAnswerCaptureFailed(object? sender, LiveRecognitionFailure failure)
    {
        _logger.LogDebug("Answer capture failed: {Failure}", failure);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // The session is dropped, so the next Speak starts a fresh capture.
            _captureSession = null;
            IsCapturing = false;
            SpeechNotice = OralMessages.HolderNoSpeech(_rung);
        });
    }

    /// <summary>Asks the AI tutor about a turn's sample answer, spelling out its grammar,
    /// and shows the answer under that turn (spec §17.3, §19.7). Empty means
    /// "unavailable right now".</summary>
    private async Task<string> TranslateAnswerAsync(string answer)
    {
        // No second consent prompt here — the gate's single yes, given before Start, covers
        // every tutor call this screen makes, help or reply.
        if (_consentGate is not null && !_consentGate.IsGranted) return string.Empty;

        // First requires _rung to appear in RungOptions; any other value throws
        // InvalidOperationException before the try.
        var localised = RungOptions.First(r => Equals(r.Rung, _rung)).Label;
        var question = $"You answered \"{answer}\" with the {localised} task, using the picture on this screen. In two or three simple sentences - English is fine for talking about Japanese - say what that sounds like and why, naming each choice and the basic rule behind it (for example 「いる」 shows that something is there where someone can see it). If I got anything wrong, gently say how it should sound. When you name a word or phrase being discussed, put it inside 「 and 」. Do not open a new Japanese reply for me and do not ask a question - just explain the answer.";

        try
        {
            // A null conversation id keeps this help request out of the running tutor
            // conversation, so it adds no turn to it.
            var reply = await SendOralTurnAsync(question, conversationId: null, pageText: _pageText, rung: _rung, native: _language?.EffectiveTag);
            return reply.Message;
        }
        catch (Exception ex) when (ex is not null and not OperationCanceledException)
        {
            _logger.LogWarning(ex, "English help unavailable.");
            return string.Empty;
        }
    }

    /// <summary>Rebuilds the rung list when the learner picks another app language (spec §17.3), keeping the chosen rung.</summary>
    private void RebuildRungOptions(string language)
    {
        // The list is rebuilt only when it already exists and the labels would change.
        if (RungOptions.Count == 0 || !WouldChangeRungLabels(language))
        {
            return;
        }

        // Picture is not remembered because the fallback below picks it anyway as the first entry.
        var keep = SelectedRung?.Rung is { } rung && rung != OralRung.Picture ? rung : (OralRung?)null;
        RungOptions.Clear();
        RungOptions.Add(new RungOption(OralRung.Picture, OralRung.PictureLabel));
        RungOptions.Add(new RungOption(OralRung.Read, OralRung.ReadLabel));
        RungOptions.Add(new RungOption(OralRung.Listen, OralRung.ListenLabel));
        RungOptions.Add(new RungOption(OralRung.Exam, OralRung.ExamLabel));
        // A rung no longer in the list falls back to the first entry.
        SelectedRung = keep is { } kept ? RungOptions.FirstOrDefault(r => Equals(r.Rung, kept)) ?? RungOptions[0] : RungOptions[0];
    }

    /// <summary>Stops speaking immediately — the learner's stop control, and the cleanup on
    /// leave or a new conversation so an old tutor's voice never carries over (spec §17.3).</summary>
    private void StopSpeaking()
    {
        // Cancel can throw ObjectDisposedException because SpeakReplyAsync disposes its source
        // through `using` while this field may still point at it; the catch keeps stopping quiet.
        try { _speakCts?.Cancel(); } catch { }
        _tts?.Stop();
        SafeSet(() => IsSpeaking = false);
    }

    /// <summary>Lets each path fail independently — a locked file must not abort cleanup of the other.</summary>
    private void TryDelete(string path)
    {
        // Failures are logged at debug level and never thrown.
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) { _logger.LogDebug(ex, "Could not delete {Path}", path); }
    }

    /// <summary>Loads the page text for the open reading and starts the read clock over it.</summary>
    private void BeginReadAloud(Book book, Page page)
    {
        StopReadAloud();
        _readBook = book;
        _readPage = page;
        // A null Japanese text is passed as empty and merged with the imported English.
        PassageText = page.ReferenceText;
        _readStartedAt = DateTimeOffset.UtcNow;
        // The previous clock is cancelled before a new one starts, so only one loop writes the
        // clock text.
        _clockCts?.Cancel(); _clockCts?.Dispose(); _clockCts = new CancellationTokenSource();
        _ = StartReadClockAsync(_readStartedAt, _clockCts.Token);
    }

    /// <summary>The read-aloud capture stopped without usable speech: end the capture and say so.</summary>
    private async void OnReadCaptureFailed(object? sender, LiveRecognitionFailure failure)
    {
        _logger.LogDebug("Read-aloud capture failed: {Failure}", failure);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _readCapture = null;
            IsReadCapturing = false;
            ReadResultText = OralMessages.HolderNoSpeech(_rung);
        });
    }

    /// <summary>Resets the read-aloud scratch space — used on "Ask again" and "new picture."</summary>
    private void ResetReadAloud()
    {
        StopReadAloud();
        PassageText = null;
        ReadResultText = null;
        StopClock();
    }

    /// <summary>Restarts the clock; every path that ends this visit cancels it, so it never outlives the learner's choice.</summary>
    private void StartReadClock()
    {
        // Same hand-over as in BeginReadAloud: cancel and dispose, then start a new token.
        _clockCts?.Cancel(); _clockCts?.Dispose(); _clockCts = new CancellationTokenSource();
        _ = StartClockAsync(DateTimeOffset.UtcNow, _clockCts.Token);
    }

    /// <summary>Starts (or resumes) the per-answer timer when a picture is first shown and a read begins.</summary>
    private void StartAnswerClock()
    {
        AnswerClockText = "0:00 / ";  // elapsed first, limit second
        StartReadClock();
    }

    /// <summary>Stops the per-answer clock, leaving the total running — called when a turn is scored.</summary>
    private void StopAnswerClock() => AnswerClockText = "0:00 / ";

    /// <summary>Stops both clocks entirely — used when the page clock is discarded with the result, or the view closes.</summary>
    private void StopClock()
    {
        _clockCts?.Cancel();
        _clockCts = null;
        ReadClockText = "0:00:00";
        AnswerClockText = "0:00 / ";
    }

    /// <summary>Best-effort removal of a single path — used on stage failures so a failed send does not strand the temp audio (spec §16.2).</summary>
    private void TryDeleteIfAny(string? path)
    {
        // Null or blank paths are skipped without touching the disk.
        try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not delete audio at {Path}", path); }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var userId = _auth.CurrentUser?.Id;
        // A missing signed-in user is shown as offline rather than as an error.
        if (userId is not Guid user)
        {
            SafeSet(() => { IsOffline = true; IsBusy = false; IsSetup = false; });
            return;
        }

        SafeSet(() => { IsBusy = true; ErrorMessage = null; IsOffline = false; });
        try
        {
            var books = await _books.GetForCurrentUserAsync();

            SafeSet(() =>
            {
                BookOptions.Clear();
                foreach (var book in books)
                {
                    BookOptions.Add(book);
                }

                // A selection that is no longer among the loaded books is dropped.
                if (SelectedBook is not null && BookOptions.All(b => b.Id != SelectedBook.Id))
                {
                    SelectedBook = null;
                }

                if (BookOptions.Count == 0)
                {
                    ErrorMessage = OralMessages.NoPagesYet;
                    IsBusy = false;
                    // This return leaves only the lambda, so with no books the videos, voices and
                    // history below still load.
                    return;
                }

                // An earlier choice that is still listed is kept; otherwise the first book is
                // chosen, and that selection change loads its pages.
                SelectedBook ??= BookOptions[0];
                IsBusy = false;
            });

            // These run in order. LoadVideosAsync does not catch its own errors, so a failure
            // there skips voices and history and reaches the handlers below. The other two swallow
            // their own errors.
            await LoadVideosAsync();
            await LoadVoiceAsync();
            await LoadHistoryAsync();
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "Loading books for oral practice timed out");
            SafeSet(() => { IsOffline = true; IsBusy = false; IsSetup = false; });
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Could not load books for oral practice");
            SafeSet(() => { IsOffline = true; IsBusy = false; IsSetup = false; });
        }
        catch (Exception ex)
        {
            SafeSet(() => { IsBusy = false; IsSetup = false; });
            ReportError(ex);
        }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // First — the learner's one decision for the whole product on this screen, taken
        // before anything else this screen does can send Japanese or English to the tutor
        // or upload a recording (§19.10). Declining simply stops here: nothing started,
        // nothing was spent, and the screen can be left and returned to untouched.
        var consented = await EnsureConsentAsync();
        if (!consented)
        {
            return;
        }

        // A conversation still under way is closed before the new one starts.
        await EndSessionAsync();

        // Speech and capture are stopped before the turns are cleared, so no late reply lands in
        // the new conversation.
        StopSpeaking();
        _captureSession?.Cancel();
        _captureSession = null;
        SafeSet(() =>
        {
            ErrorMessage = null;
            SpeechNotice = null;
            IsFinished = false;
            IsScoringRead = false;
            IsReadCapturing = false;
            IsReadingAloud = false;
            ResetReadAloud();
            Turns.Clear();
            _nextTurnIndex = 0;
            _lastJas = null;
            _conversationId = null;
            IsConversation = false;
        });

        var book = SelectedBook;
        var page = SelectedPage?.Page;
        // Without a book or page, the screen stays reset with IsConversation false.
        if (book is null || page is null) return;
        // File.Exists returns false for a null or empty path, so a page without audio takes the
        // else branch.
        if (File.Exists(page.AudioPath) && page.AudioDurationSeconds is not null)
        {
            _ = ShowAnswerDurationAsync(page.AudioPath, page.AudioDurationSeconds.Value);
        }
        else
        {
            _logger.LogDebug("Answer duration for {PageTitle} is unknown.", page.Title ?? $"Page {page.PageNumber}");
        }

        if (OralRung.IsTeachTheTutor(_rung))
        {
            await PrepareTeachTheTutorAsync(book, page);
        }
        else
        {
            await PrepareSpeakingPracticeAsync(book, page);
        }

        // The prepared reading opens as a new conversation, so a second Start (or a switch
        // to another book) never carries old turns.
        _conversationId = null;
        _sessionId = await BeginSessionAsync(book, page);
        SafeSet(() => IsConversation = true);
    }

    /// <summary>Runs first on every Start: asks the learner for AI-processing consent unless
    /// it was already given for the current policy, and records a refusal.</summary>
    private async Task<bool> EnsureConsentAsync()
    {
        // Without a gate and a resolver, Start goes ahead with no prompt.
        if (_consentGate is null || _consentResolver is null)
        {
            return true;
        }

        // A yes already given in this gate skips the resolver round trip entirely.
        if (_consentGate.IsGranted)
        {
            return true;
        }

        // CancellationToken.None means leaving the screen does not abort this lookup.
        var current = await _consentResolver.ResolveAsync(CancellationToken.None);
        // Stored consent counts only when it was given to exactly the current policy version
        // (ordinal match). Consent to any other version asks again.
        if (current.AiProcessingConsentedAt is not null && string.Equals(current.ConsentedTo, _consentGate.PolicyVersion, StringComparison.Ordinal))
        {
            _consentGate.MarkGranted();
            return true;
        }

        // CancellationToken.None means leaving the screen does not abort this question.
        var decision = await _consentResolver.GateAsync(AiPurpose.VoiceResponse, AiGateOutcome.Prompt, CancellationToken.None);
        // Only an explicit Decline stops Start; every other decision counts as a yes and is
        // marked granted.
        if (decision == AiGateOutcome.Decline)
        {
            // The refusal is recorded only when a log is supplied; Start stops either way.
            _consentRefusalLog?.TryRecord(AiPurpose.VoiceResponse, decision);
            return false;
        }

        _consentGate.MarkGranted();
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanTalk))]
    private async Task TalkAsync()
    {
        // The index is captured before any await, so the reply is filed under the turn that was
        // current when Speak was pressed.
        var turnIndex = _nextTurnIndex;
        SafeSet(() =>
        {
            ErrorMessage = null;
            SpeechNotice = null;
            IsCapturing = true;
            IsThinking = false;
        });

        string? localRecording = null;
        string? preparedRecording = null;
        var preparedNeedsCleanup = false;

        try
        {
            // Capture serially: a second Speak press while the first send is still
            // uploading or thinking would otherwise race two tutor calls (§16.2).
            var session = _captureSession;
            if (session is null)
            {
                session = await _capture.BeginVoiceCaptureAsync(_targetLanguage);
                _captureSession = session;
            }

            var captured = await session.ContinueAsync();
            localRecording = captured.AudioFilePath;
            if (captured.NothingHeard)
            {
                ShowMessage(OralMessages.HolderNoSpeech(_rung));
                return;
            }

            // A confident on-device transcription is sent as text, so the recording is
            // not uploaded (§17.2, §17.3).
            if (captured.LiveTranscript && captured.Transcript is { } transcription)
            {
                _logger.LogDebug("Oral: live transcript — short-circuit upload copy.");
                await SendTurnAsync(turnIndex, transcription, localRecording: null);
                return;
            }

            // With no preparer, the original recording is uploaded as is, with a size of 0.
            var preparation = _uploadPreparer is null
                ? new RecordingUploadPreparation(localRecording, localRecording, 0L)
                : await _uploadPreparer.PrepareAsync(localRecording);
            preparedRecording = preparation.UploadPath;
            // Cleanup of both files is needed only when the preparer wrote a separate file. Paths
            // are compared ignoring case, so the same file in different casing is deleted once.
            preparedNeedsCleanup = !string.Equals(preparation.UploadPath, localRecording, StringComparison.OrdinalIgnoreCase);

            await SendTurnAsync(turnIndex, captured.Transcript ?? string.Empty, preparedRecording);
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogDebug(ex, "Oral capture cancelled");
            // Learner cancelled their own recording — not an error. The next Speak press
            // starts the next turn as before.
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "Cannot attach recording");
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ReportError(ex);
        }
        finally
        {
            // Release speech recognition once the capture ends, so the next open starts fresh (spec §17.3).
            _readAloud?.ReleaseSpeechRecognition();

            // A new turn always mints its own session, so the finished one must go — otherwise
            // the next Talk would reuse the old recording and resend the first reply.
            _captureSession = null;
            // When the prepared path equals the original, a single delete covers both.
            if (preparedNeedsCleanup)
            {
                TryDeleteIfAny(preparedRecording);
                TryDeleteIfAny(localRecording);
            }
            else
            {
                TryDeleteIfAny(localRecording);
            }

            SafeSet(() =>
            {
                IsCapturing = false;
                IsThinking = false;
            });
        }
    }

    private async Task SendTurnAsync(int turnIndex, string message, string? localRecording)
    {
        SafeSet(() => IsThinking = true);
        // A failed upload yields an empty list, and the turn is still sent with the text alone.
        var attachmentIds = await UploadTurnIfAnyAsync(localRecording);

        var reply = await SendOralTurnAsync(
            message,
            _conversationId,
            _pageText,
            _rung,
            _language?.EffectiveTag,
            attachmentIds: attachmentIds.Count > 0 ? attachmentIds : null);

        SafeSet(() =>
        {
            // The reply's conversation id is kept so the next turn continues the same
            // conversation.
            _conversationId = reply.ConversationId;

            var turn = new OralTurnVm(turnIndex)
            {
                JapaneseReply = reply.Message,
                Visualization = reply.Visualization is null ? null : VisualizedSentence.Render(reply.Visualization),
                NudgeText = OralRung.BelongsToReading(_rung) ? null : reply.NudgeText,
                EnglishText = reply.EnglishText,
                AnswerEnglishText = OralRung.BelongsToReading(_rung) ? reply.NudgeText : null,
            };

            Turns.Add(turn);
            // The next index comes from the captured turnIndex, not the current field.
            _nextTurnIndex = turnIndex + 1;
            IsThinking = false;
        });

        await SaveTurnsAsync(turnIndex, message, reply.Message);

        // Scoring runs alongside, so the tutor starts speaking without waiting for the verdict.
        // Exam turns are never scored here.
        var scoring = Task.CompletedTask;
        if (OralRung.BelongsToReading(_rung) && _rung != OralRung.Exam)
        {
            scoring = ScoreUserAnswerAsync(turnIndex, localRecording, message);
        }

        // The tutor speaks as soon as the reply is on screen (spec §16.2, §19.9).
        await SpeakReplyAsync(reply.Message);
        // The caller deletes the recording once this returns, so scoring must be done with it.
        await scoring;
    }

    /// <summary>Sends the captured clip only when we still have it — never live-preview text
    /// (spec §16.2, §19.9) — and attaches it to this tutor turn.</summary>
    private async Task<IReadOnlyList<string>> UploadTurnIfAnyAsync(string? localRecording)
    {
        if (string.IsNullOrWhiteSpace(localRecording) || !File.Exists(localRecording))
        {
            return Array.Empty<string>();
        }

        try
        {
            var upload = await _assistant.UploadAttachmentAsync(localRecording);
            return upload.Attachments.Select(a => a.Id).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not attach the answer recording to this tutor turn.");
            return Array.Empty<string>();
        }
    }

    /// <summary>Asks the tutor for feedback on the learner's own answer — spec §17.3 — then shows it under their turn. The "correct" badge is the assistant's own word, no app grading of phonetics.</summary>
    private async Task ScoreUserAnswerAsync(int turnIndex, string? localRecording, string answer)
    {
        // Only existing recordings on the Read, Listen, Photo and Exam rungs are scored; anything
        // else returns before IsScoringRead is set.
        if (string.IsNullOrWhiteSpace(localRecording) || !File.Exists(localRecording) ||
            !(_rung == OralRung.Read || _rung == OralRung.Listen || _rung == OralRung.Photo || _rung == OralRung.Exam))
        {
            return;
        }

        SafeSet(() => IsScoringRead = true);

        try
        {
            var outcome = await ScoreReadAloudAsync(answer, _rung);
            SafeSet(() =>
            {
                // Turns are looked up by index; if the conversation was cleared meanwhile, nothing
                // is written.
                var turn = Turns.FirstOrDefault(t => t.TurnIndex == turnIndex);
                if (turn is not null)
                {
                    // A blank verdict falls back to one of two fixed texts, depending on whether
                    // the tutor heard the recording.
                    turn.UserFeedback = string.IsNullOrWhiteSpace(outcome.Verdict)
                        ? (outcome.Heard ? "A judgement for that recording will show here." : "The tutor could not give feedback for that recording yet.")
                        : outcome.Verdict;
                    turn.UserFeedbackCorrect = outcome.Correct;
                }
            });
        }
        catch (Exception ex) when (ex is not null and not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No feedback on the learner's answer.");
            SafeSet(() =>
            {
                var turn = Turns.FirstOrDefault(t => t.TurnIndex == turnIndex);
                if (turn is not null)
                {
                    turn.UserFeedback = "The tutor could not give feedback for that recording yet.";
                }
            });
        }
        finally
        {
            // Measure the clip's length only while the listening limit is not reached.
            if (_readAloud?.LimitReached == false)
            {
                await MeasureVerdictClipAsync(localRecording);
            }
            else
            {
                TryDeleteIfAny(localRecording);
            }

            SafeSet(() => IsScoringRead = false);
        }
    }

    /// <summary>Notes the verdict clip's length against the listening limit.</summary>
    private async Task MeasureVerdictClipAsync(string? localRecording)
    {
        if (_readAloud is null || _audio is null || string.IsNullOrWhiteSpace(localRecording) || !File.Exists(localRecording))
        {
            return;
        }

        try
        {
            _readAloud.RecordListen(await _audio.GetDurationSecondsAsync(localRecording));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not measure the verdict clip.");
        }
    }

    /// <summary>Synthesizes a Japanese reply in the picked voice through the voice system and
    /// plays it (spec §19.9), with a visible stop. A failure is quiet and never blocks the
    /// conversation — the text is on screen regardless. English help stays unspoken (§17.3).</summary>
    private async Task SpeakReplyAsync(string? replyText)
    {
        var referenceText = (replyText ?? string.Empty).Trim();
        var voiceId = _voiceId;

        _logger.LogDebug("SpeakReplyAsync: ja chars={Chars} jaVoicePresent={HasVoice} accountPresent={HasAccount}",
            referenceText.Length, voiceId is not null, _auth.HasAppUser);

        // Nothing is spoken for an empty reply, with no Japanese voice, or without an account.
        if (referenceText.Length == 0 || voiceId is null || !_auth.HasAppUser)
        {
            return;
        }

        // The new source becomes current only after the previous one is cancelled, so two replies
        // never speak over each other.
        using var cts = new CancellationTokenSource();
        _speakCts?.Cancel();
        _speakCts?.Dispose();
        _speakCts = cts;

        SafeSet(() => SpeechNotice = null);

        try
        {
            // The tutor reads the reply in the reading's language.
            var pronounce = referenceText;
            _logger.LogDebug("SpeakReplyAsync: synth ja voiceId={VoiceId} pronounceChars={Chars}", voiceId, pronounce.Length);
            await SpeakLineAsync(pronounce, voiceId, 1, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SpeakReplyAsync: voice said no");
            SafeSet(() => SpeechNotice = OralMessages.VoiceUnavailable);
        }

        // The archive is swept after every attempt, including failed ones.
        _readAloud?.SweepArchive();

        // Another reply may have replaced the source, or StopSpeaking may have cancelled it; in
        // either case the field belongs to someone else and is left alone. The `using` above
        // disposes cts either way, and a second Dispose is harmless.
        if (!ReferenceEquals(_speakCts, cts) || cts.IsCancellationRequested)
        {
            return;
        }

        _speakCts.Dispose();
        _speakCts = null;
    }

    /// <summary>One stoppable line of conversation reading, through the shared voice system.</summary>
    private Task SpeakLineAsync(string text, string voiceId, double rate, CancellationToken ct) =>
        (_tts ?? throw new NotSupportedException()).SpeakAsync(text, voiceId, rate, ct);

    /// <summary>Loads the available text-to-speech voices and picks a Japanese voice for the
    /// tutor's turns and the device's English voice for a learner's help request
    /// (spec §17.3, §16.2, §19.9); if none is installed the conversation runs silently.</summary>
    private async Task LoadVoiceAsync()
    {
        // Only the Japanese voice is cleared here; _englishVoiceId keeps any earlier value.
        if (_tts is null || !_auth.HasAppUser)
        {
            SafeSet(() => _voiceId = null);
            return;
        }

        try
        {
            var voices = await _tts.GetVoicesAsync();

            // The Japanese voice for the tutor's replies.
            var jaVoices = voices.Where(voice => string.Equals(TutorVoiceCode(voice.Language), TutorVoiceCode(_targetLanguage), StringComparison.OrdinalIgnoreCase)).ToList();
            _logger.LogDebug("LoadVoiceAsync: availableVoices={AvailableCount}", jaVoices.Count);
            // The first Japanese voice wins; none found leaves _voiceId null and the conversation
            // silent.
            SafeSet(() => _voiceId = jaVoices.FirstOrDefault()?.Id);

            // The device's English voice for a learner's help request.
            var enVoices = voices.Where(voice => string.Equals(voice.Language, "en-us", StringComparison.OrdinalIgnoreCase)).ToList();
            SafeSet(() => _englishVoiceId = enVoices.FirstOrDefault()?.Id);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Loading the voices failed.");
            SafeSet(() => _voiceId = null);
        }
    }

    /// <summary>A reading qualifies when it has page text — the part the tutor can be asked about.</summary>
    private static bool CanDiscuss(Page page) =>
        !string.IsNullOrWhiteSpace(page.ReferenceText);

    private async Task LoadHistoryAsync()
    {
        var userId = _auth.CurrentUser?.Id;
        if (userId is not Guid user)
        {
            return;
        }

        try
        {
            var sessions = await _oral.GetRecentAsync(user);
            SafeSet(() =>
            {
                History.Clear();
                // Only the first 20 sessions are shown, in the order ListMineAsync returns them.
                foreach (var session in sessions.Take(20))
                {
                    History.Add(new OralSessionVm(session));
                }
                // HasHistory is derived from History, so its bindings are told by hand.
                OnPropertyChanged(nameof(HasHistory));

                // A selection that is no longer in the trimmed list is dropped.
                if (SelectedHistory is not null && History.All(s => s.Session.Id != SelectedHistory.Session.Id))
                {
                    SelectedHistory = null;
                }
            });
        }
        catch (Exception ex)
        {
            // On failure the previous history stays on screen.
            _logger.LogDebug(ex, "Loading oral history failed.");
        }
    }

    /// <summary>
    /// Only sessions whose report was shown can be opened.
    /// </summary>
    private bool CanOpenHistory() => SelectedHistory?.Session.CompletedAt is not null;

    /// <summary>Opens the record of the most recently saved conversation.</summary>
    [RelayCommand]
    private void OpenReport()
    {
        if (History.Count == 0)
        {
            return;
        }

        // Uses the first history entry in repository order, together with a snapshot of the
        // current books.
        OpenReportRequested?.Invoke(this, ReportRequestFor(History[0].Session));
    }

    [RelayCommand(CanExecute = nameof(CanOpenHistory))]
    private void OpenHistory()
    {
        if (SelectedHistory is null)
        {
            return;
        }

        OpenReportRequested?.Invoke(this, ReportRequestFor(SelectedHistory.Session));
    }

    /// <summary>The view reports a backward navigation here so a discussion still under way ends when the learner leaves it.</summary>
    public void Leave()
    {
        _ = EndSessionAsync();
        StopSpeaking();
        StopReadAloud();
        ResetReadAloud();
        _captureSession?.Cancel();
    }

    /// <summary>Ends the discussion under way; the next Start opens a fresh conversation.</summary>
    [RelayCommand]
    private void NewConversation()
    {
        _ = EndSessionAsync();
        StopSpeaking();
        _captureSession?.Cancel();
        StopVideo();
        SafeSet(() =>
        {
            ErrorMessage = null;
            IsFinished = false;
            CanOpenReport = false;
            Turns.Clear();
            _nextTurnIndex = 0;
            _lastJas = null;
            _conversationId = null;
            IsConversation = false;
        });
    }

    /// <summary>
    /// Busy affects both the turn controls and video management.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RaiseTurnState();
        RaiseCanManageVideos();
    }

    /// <summary>The video commands run on <see cref="CanManageVideos"/>, so they are re-queried with it.</summary>
    private void RaiseCanManageVideos()
    {
        OnPropertyChanged(nameof(CanManageVideos));
        RecordVideoCommand.NotifyCanExecuteChanged();
        OpenVideoSettingsCommand.NotifyCanExecuteChanged();
        RemoveVideoCommand.NotifyCanExecuteChanged();
        WatchedVideoCommand.NotifyCanExecuteChanged();
    }

    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));

    partial void OnSpeechNoticeChanged(string? value) => OnPropertyChanged(nameof(HasSpeechNotice));

    partial void OnIsConversationChanged(bool value) => RaiseTurnState();

    partial void OnIsFinishedChanged(bool value) => RaiseTurnState();

    partial void OnIsCapturingChanged(bool value) => RaiseTurnState();

    partial void OnIsThinkingChanged(bool value) => RaiseTurnState();

    partial void OnIsOfflineChanged(bool value) => RaiseTurnState();

    /// <summary>
    /// A null selection leaves the current pages in place.
    /// </summary>
    partial void OnSelectedBookChanged(Book? value)
    {
        RaiseCanManageVideos();
        if (value is not null)
        {
            _ = LoadPagesAsync(value);
        }
    }

    partial void OnSelectedPageChanged(PageOption? value) => RaiseCanManageVideos();

    partial void OnRecordAvailabilityChanged(OralVideoRecordAvailability value) => OnPropertyChanged(nameof(ShowRecordButton));

    private void ReportError(Exception ex)
    {
        _logger.LogWarning(ex, "Oral practice failed");
        ErrorMessage = ex.Message;
    }

    public sealed record PageOption
    {
        public PageOption(Page Page)
        {
            this.Page = Page;
            // A null or empty title falls back to the number alone: for example "Spring — page 3"
            // versus "Page 3".
            Label = $"Page {Page.PageNumber}";
        }

        public Page Page { get; init; }
        public string Label { get; }

        public void Deconstruct(out Page Page)
        {
            Page = this.Page;
        }
    }

    public sealed record RungOption(OralRung Rung, string Label);
}
