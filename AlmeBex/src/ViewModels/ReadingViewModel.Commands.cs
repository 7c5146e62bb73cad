/*
 * Runs the reading screen's view model: page navigation, practice and scoring modes, live
 * recognition, the microphone level meter and read-aloud playback. Most public properties read
 * through to the shared ReadingVmProperties object held in _vm, and several private helpers hand
 * their work to it too. The constructor must build _vm before anything touches those properties.
 * It also wires the live session, voice watch and input-level timer events that later drive UI
 * updates. Read-aloud runs go from PlayPause through ReadAloudSession.StartAsync to FinishRead.
 * StopReading sets the cut flag, which FinishRead later reads to decide whether the run counts as
 * complete.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using SkiaSharp;
using Windows.UI;
using Windows.UI.Text;
using Velbelor.Telemetry;
using AlmeBex.Core.Analytics;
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
using AlmeBex.Core.Recording;
using AlmeBex.Core.Models;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Services;
using AlmeBex.Core.Text;
using AlmeBex.Core.Voice;
using AlmeBex.Services;
using AlmeBex.Services.Voice;

namespace AlmeBex.ViewModels;

public partial class ReadingViewModel : ObservableObject, IReadAloudTransport
{
    /// <summary>
    /// Stores the required services as passed. For most optional ones it falls back to a no-op or
    /// default implementation, so later code can call them without null checks. uploadPreparer,
    /// examplePreview, languages, languagePrecheck and badges are kept as given and may be null,
    /// while decoder and auth are stored with no fallback. The order of steps matters, as the
    /// comments below show.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ReadingViewModel(
        IBookRepository books,
        IPageRepository pages,
        ISessionRepository sessions,
        IBlobStorageService blob,
        IAudioService audio,
        IAsrService asr,
        ICurrentUserContext user,
        IPageEditRequestRepository pageEdits,
        IFilePickerService filePicker,
        IVelbelorTelemetry telemetry,
        ILogger<ReadingViewModel> logger,
        IRecordingUploadPreparer? uploadPreparer = null,
        ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null,
        IPinyinService? pinyin = null,
        ICedictService? cedict = null,
        IAudioDecoder? decoder = null,
        IAppSettingsLauncher? appSettings = null,
        IReadingActivityService? activity = null,
        IReadAloudSpeaker? speaker = null,
        IWholeBookReadingSaver? wholeBookSaver = null,
        IAuthService? auth = null,
        IComprehensionCheckService? comprehension = null,
        IUnfinishedRecordingStore? recordings = null,
        IReadingAppearanceSettings? appearance = null,
        IReadingAnalysisRegistry? analyses = null,
        IImageCache? imageCache = null,
        IAppReviewPrompts? review = null,
        IListenPermissionGate? listenGate = null,
        IConnectivity? connectivity = null,
        ExamplePreviewTracker? examplePreview = null,
        OnDeviceLanguageAvailability? languages = null,
        OnDeviceLanguagePrecheck? languagePrecheck = null,
        IBadgeRepository? badges = null)
    {
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _blob = blob;
        _audio = audio;
        _asr = asr;
        _user = user;
        _pageEdits = pageEdits;
        _uploadPreparer = uploadPreparer;
        _filePicker = filePicker;
        _telemetry = telemetry;
        _logger = logger;
        // _tts is resolved first because the fallback ReadAloudSpeaker, InitializeReadAloud and
        // the VoiceWatchTracker all take the resolved instance.
        _tts = tts ?? new NoOpTextToSpeechService();
        _pinyin = pinyin ?? new NoOpPinyinService();
        _cedict = cedict ?? new NoOpCedictService();
        _decoder = decoder!;
        _appSettings = appSettings ?? new NoOpAppSettingsLauncher();
        _activity = activity ?? new NoOpReadingActivityService();
        _readAloud = readAloud ?? new NoOpReadAloudSettings();
        // The speaker is wrapped in a ReadAloudSession whose Progress callback is FollowVoice and
        // whose EchoSegment callback feeds the echo aid through OnEchoSegmentChanged.
        _speaker = new ReadAloudSession(speaker ?? new ReadAloudSpeaker(_tts)) { Progress = FollowVoice, EchoSegment = OnEchoSegmentChanged };
        _wholeBookSaver = wholeBookSaver ?? new NoOpWholeBookReadingSaver();
        _auth = auth!;
        _comprehension = comprehension ?? new NoOpComprehensionCheckService();
        _recordings = recordings ?? new UnfinishedRecordingStore();
        _appearance = appearance ?? new NoOpReadingAppearanceSettings();
        _analyses = analyses ?? new ReadingAnalysisRegistry();
        _imageCache = imageCache ?? new NoOpImageCache(blob);
        _review = review ?? new NoOpAppReviewPrompts();
        _listenGate = listenGate ?? new NoOpListenPermissionGate();
        _connectivity = connectivity ?? new NoOpConnectivity();
        _examplePreview = examplePreview;
        _languages = languages;
        _languagePrecheck = languagePrecheck;
        _badges = badges;
        // _vm must exist before ApplyTypeScale and before any forwarding property is read, because
        // each of them dereferences it.
        _vm = new ReadingVmProperties(this);
        ApplyTypeScale();
        _voiceWatch = new VoiceWatchTracker(_tts);

        // The live recognition session gets the ASR service and decoder but no text-to-speech
        // service or read-aloud settings, with options from the live defaults.
        _live = new LiveReadingSession(
            asr, tts: null, decoder, readAloud: null, pinyin,
            options: ReadingSessionDefaults.ForLive(),
            logger: logger);
        // The live session's failure handler checks that the sender is this _live instance, so a
        // stray session's event is ignored.
        _live.TranscriptUpdated += OnLiveTranscriptUpdated;
        _live.SessionFailed += OnLiveSessionFailed;
        _live.QualitySample += OnLiveQualitySample;
        // Any add, remove or reset in Modes re-raises the mode badge notifications.
        Modes.CollectionChanged += (_, _) => NotifyModeBadges();
        _voiceWatch.VoiceUnavailableOffline += OnVoiceUnavailableOffline;
        // The level timer comes from this view model's dispatcher, so its ticks run on that
        // dispatcher's thread. It only ticks between StartInputLevelMeter and StopInputLevelMeter.
        _inputLevel = _dispatcher.CreateTimer();
        _inputLevel.Interval = InputLevelService.PreviewTickInterval;
        _inputLevel.Tick += OnInputLevelTick;
        NotifyModeFeatures();
        // Assigns _tts and _speaker again with the same instances, then loads the stored speed,
        // karaoke, echo unit and gap settings and subscribes to their change events.
        InitializeReadAloud(_tts, _speaker);
        InitializeTypeScale();
        // Fire-and-forget: the task is discarded and the constructor does not wait for the badge
        // count.
        _ = RefreshRecordingsBadgeAsync(ReadingRecordingFacts.ProbeAnalyzedFacts(_recordings));
    }

    public ObservableCollection<ComprehensionQuestionVm> ComprehensionQuestions { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ComprehensionQuestions; }
    public bool CanCheckComprehension { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanCheckComprehension; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearComprehension()
    {
        _comprehensionQuestions.Clear();
        _comprehensionQuery = null;
        HasComprehension = false;
    }

    public ObservableCollection<Page> Pages
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _vm.Pages;
    }

    public ObservableCollection<AlmeBex.Core.Models.CharAlignment> Alignments { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.Alignments; }
    public bool HasPageImageError { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasPageImageError; }
    public bool ShowPauseButton { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowPauseButton; }
    public bool ShowResumeButton { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowResumeButton; }
    public bool IsNotBusy { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsNotBusy; }
    public bool IsNotRecording { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsNotRecording; }
    public bool HasTranscript { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasTranscript; }
    public bool TranscriptUsesCharacterScript { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.TranscriptUsesCharacterScript; }
    public bool CanUseLiveMode { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanUseLiveMode; }
    public bool CanToggleLiveMode { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanToggleLiveMode; }
    public bool LiveModeLosesRecording { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.LiveModeLosesRecording; }
    public bool ShowLiveNoRecordingWarning { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowLiveNoRecordingWarning; }
    public bool CanGoPrev { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanGoPrev; }
    public bool CanGoNext { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanGoNext; }
    public bool HasCurrentPage { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasCurrentPage; }
    public bool ShowNoPageSelected { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowNoPageSelected; }
    public bool HasNoPagesMessage { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasNoPagesMessage; }
    public string? CurrentPageImageName { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CurrentPageImageName; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private void OpenSuggestEdit()
    {
        // Needs a current page with non-empty reference text. A null page, null text or empty text
        // leaves the suggest panel closed and changes nothing.
        if (CurrentPage?.ReferenceText is not { Length: > 0 } text) return;
        _suggestOpen = true;
        SuggestText = text;
        // Only Japanese books get the Japanese correction context. Every other value, null
        // included, gets the Chinese one.
        SuggestContext = BookLanguage == BookLanguageOptions.Japanese
            ? Ls.Str("correctionContextJapanese")
            : Ls.Str("correctionContextChinese");
        SuggestStatus = null;
        NotifySuggestState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private void CancelSuggest()
    {
        _suggestOpen = false;
        SuggestText = null;
        ClearReportEdit();
        NotifySuggestState();
    }

    private string? BookLanguage { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.BookLanguage; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PreselectBook(Guid bookId) => _vm.PreselectBook(bookId);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WarmPageImages() => _ = _imageCache.WarmAsync(Pages.Select(p => p.ImageBlobPath).OfType<string>().ToList());
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyImageError(Page page)
    {
        // The normalisation task is not awaited, so the image error state is applied later, off
        // this call.
        _ = NormalizeThenShowAsync(page);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReportPageImageRenderFailed(string reason) => _imageRecovery.Escalate(reason);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyImageUrl(Page page, string? url)
    {
        CurrentImageUrl = url;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private void PrevPage()
    {
        // At the first page (index 0 or below) this does nothing.
        if (CurrentPageIndex <= 0) return;
        ClearResult();
        ClearComprehension();
        SelectedPage = ScreenNav.MovePrev(Pages, CurrentPageIndex);
        CurrentPageIndex = Pages.IndexOf(SelectedPage);
        ShowReadingCard = false;
        ClearReaderUx();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private void NextPage()
    {
        // Stops at the last page: with 5 pages, index 4 satisfies 4 >= 4 and returns. With no
        // pages the bound is -1, so an index of -1 also returns.
        if (CurrentPageIndex >= Pages.Count - 1) return;
        ClearResult();
        ClearComprehension();
        SelectedPage = ScreenNav.MoveNext(Pages, CurrentPageIndex);
        CurrentPageIndex = Pages.IndexOf(SelectedPage);
        ShowReadingCard = false;
        ClearReaderUx();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private void RecheckMicrophone()
    {
        _audio.ResetMicrophone();
        ResultTitle = null;
        ResultFeedback = null;
        ShowMicMessage = true;
        NotifyAudioState();
        SetStatus(Ls.Str("micRechecked"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReportTranscriptionFailure(Exception ex, string logTemplate, params object[] args) =>
        _vm.ReportTranscriptionFailure(ex, logTemplate, args);

    public bool ShowDeleteLastReading { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowDeleteLastReading; }
    public bool CanImport { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanImport; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLiveSessionFailed(object? sender, LiveRecognitionFailure failure)
    {
        if (!ReferenceEquals(sender, _live) || !_live.IsActive) return;
        _logger.LogWarning("Live recognition session lost ({Category}): {Message}", failure.Kind, failure.Code);
        Ui(() =>
        {
            // The session is checked again on the UI thread because it may have ended between
            // queuing and running. Without this check a finished run would be scored twice.
            if (!_live.IsActive) return;
            EndLiveRunAfterFailure(failure);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EndLiveRunAfterFailure(LiveRecognitionFailure failure)
    {
        Phase = AttemptPhase.Idle;
        if (_audio.IsRecording) _audio.StopRecording();
        TranscriptSegments = _live.BuildTranscript();
        // The total comes from the reading characters on screen when there are any. Otherwise the
        // reference text is counted: with no reading characters and a 40-character reference, the
        // total is 40.
        var total = ReadingChars.Count > 0 ? ReadingChars.Count : CharCount(ReferenceText, attempt: false);
        if (TranscriptSegments.Count > 0)
        {
            CompareResult = ReadingComparer.Compare(ReferenceText, TranscriptSegments, total);
            ApplyComparison(CompareResult);
            // Closes the reading-usage timer, because a partial score still counts as a scored
            // reading.
            CompleteTask(ReadingScreenUsage, ReadingUsageTasks.ScoreReading, Mode.ToString());
            ScoredButIncomplete = true;
        }
        else
        {
            CompareResult = null;
            ApplyComparison(CompareResult);
        }
        StopInputLevelMeter();
        SetStatus($"Live listening stopped ({failure.Kind}).");
        UpdateReadingTypeForLiveMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLiveTranscriptUpdated(object? sender, LiveTranscriptUpdate update) =>
        _vm.OnLiveTranscriptUpdated(sender, update);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginPendingAdvance() => _vm.BeginPendingAdvance();

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private void CancelAdvance() => ClearPendingAdvance();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearPendingAdvance()
    {
        PendingAdvance = false;
        IsPending = false;
        AdvanceProgress = 0;
        if (_advanceTimer is not null)
        {
            // The Tick handler is removed before the timer is stopped and dropped, so the
            // discarded timer cannot call OnAdvanceTick again.
            _advanceTimer.Tick -= OnAdvanceTick;
            _advanceTimer.Stop();
            _advanceTimer = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginTask(ScreenUsageTimer timer, string task, string? mode = null) => timer.Open(DateTimeOffset.Now);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CompleteTask(ScreenUsageTimer timer, string task, string? mode = null, bool abandoned = false) => timer.Close(DateTimeOffset.Now);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyLeavingPage()
    {
        // A reading is abandoned only when nothing came of it: no comparison result and no
        // transcript segments. Any partial progress keeps the attempt.
        if (CompareResult is null && TranscriptSegments.Count == 0)
            AbandonReadingAttemptIfUnfinished();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryDeleteFile(string? path) => _vm.TryDeleteFile(path);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetStatus(string? message) => _vm.SetStatus(message);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearResult() => _vm.ClearResult();

    public bool HasEchoReadSummary { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasEchoReadSummary; }
    public bool CanOpenEchoReport { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanOpenEchoReport; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEchoReportRequest(BookReportRequest? request) => _vm.SetEchoReportRequest(request);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReportEchoPassOutcome(EchoPass pass, int saved, int savedOnline)
    {
        // Produce a summary only for this type (the one whose button opened the panel).
        if (_echoReportRequest is not { } req
            || req.Kind != BookReportKind.BookCapture
            || req.CaptureId != pass.Type
            || LocalReportRange.FromAlignments(Alignments.ToList()).Count <= 1)
            return;

        // The session info carries the pass's endless flag, start time and total, plus the saved
        // counts from the caller.
        LastReport = EchoReportBuilder.Build(
            TranscriptSegments, pass.Reference, pass.ReferenceText,
            new EchoSessionInfo(pass.Endless, pass.StartedAt, pass.Total, saved, savedOnline));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OfferEchoReport(EchoPass pass, int savedOnline) => _vm.OfferEchoReport(pass, savedOnline);

    public bool CanShowPinyinAid { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanShowPinyinAid; }
    public bool HasEchoPinyin { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasEchoPinyin; }
    public bool HasEchoEnglish { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasEchoEnglish; }
    public bool HasEchoAidHint { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasEchoAidHint; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEchoSegmentChanged(string? text) => _vm.OnEchoSegmentChanged(text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshEchoAid() => _vm.RefreshEchoAid();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearEchoAid() => _vm.ClearEchoAid();

    public ObservableCollection<InputLevelBar> InputLevelBars { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.InputLevelBars; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartInputLevelMeter()
    {
        _inputLevel.Start();
        _audio.StartCaptureMonitor(InputLevelService.CaptureIssueTicks);
        ResetInputLevelBars();
        ResetLiveQuality();
        _pushedInputLevelBars = new double[PushedLevelBarCount];
        _callerBaseDelayMs = 0;
        _echoVerdictGrace = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopInputLevelMeter()
    {
        // Stops the timer and capture monitor and releases the microphone if an example preview
        // holds it. Setting the history to null makes any late PushInputLevelBar call return
        // without drawing.
        _inputLevel.Stop();
        _audio.StopCaptureMonitor();
        _examplePreview?.ReleaseMicIfPreviewing();
        ResetInputLevelBars();
        ResetLiveQuality();
        _pushedInputLevelBars = null;
    }

    // Suppress the mid-flow restart grace when capture resumes after a deliberate pause.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MarkInputLevelResumed()
    {
        // The resume mark is passed on only while the meter is running. A stopped meter has no
        // capture monitor to mark.
        if (_inputLevel.IsRunning)
            _audio.MarkCaptureMonitorResumed();
    }
    public bool ShowHearingSound { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowHearingSound; }
    public bool ShowNoSoundWarning { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowNoSoundWarning; }
    public bool ShowCaptureLostWarning { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowCaptureLostWarning; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInputLevelTick(DispatcherQueueTimer sender, object args)
    {
        if (_inputLevel.IsRunning)
        {
            var samples = _audio.DrainLevelSamples();
            if (_audio.DrainLevelFailed())
                _audioRestart.TriggerIfDue(RestartAudioCaptureAsync);
            if (samples.Count > 0)
            {
                if (_echoVerdictGrace)
                {
                    // A negative start marks the grace window as not yet begun, so it starts with
                    // the first batch that holds samples rather than when the meter started.
                    if (_echoGraceStart < 0) _echoGraceStart = _echoClock.ElapsedTicks;
                    // CaptureIssueTicks is in TimeSpan ticks of 100 ns and is converted to
                    // Stopwatch ticks. For example, 20,000,000 TimeSpan ticks (2 s) on a 10 MHz
                    // Stopwatch gives 20,000,000 Stopwatch ticks, and on a 1 MHz Stopwatch gives
                    // 2,000,000.
                    if (_echoClock.ElapsedTicks - _echoGraceStart
                        >= InputLevelService.CaptureIssueTicks * Stopwatch.Frequency / TimeSpan.TicksPerSecond)
                    {
                        // Once grace ends the hold is reset to zero, so silence is counted from
                        // here and not from before the grace window.
                        _echoVerdictGrace = false;
                        _heardHoldRemaining = 0;
                        if (_inputLevel.IsRunning) _audio.MarkCaptureMonitorResumed();
                    }
                }
                // The tick period in seconds: a 50 ms interval gives 0.05.
                var period = (float)TimeSpan.FromTicks(_inputLevel.Interval.Ticks).TotalSeconds;

                foreach (var sample in samples)
                {
                    var level = InputLevelService.ToLevel(sample.AveragePower);
                    // Each bar is scaled by the share of the tick its sample covers. A 0.025 s
                    // sample in a 0.05 s period draws at half its level, before PushInputLevelBar
                    // clamps it.
                    PushInputLevelBar(level * sample.SampleDurationSeconds / period);
                    PushedRms = (float)sample.Rms;
                    PushedZcr = (float)sample.Zcr;
                    PushedSpectralActivity = (float)sample.SpectralActivity;

                    // A new pulse starts only once the previous hold has run out, so steady sound
                    // does not restart the pulse on every sample.
                    if (sample.AveragePower > InputLevelService.HeardSoundDb
                        && _heardHoldRemaining <= 0)
                        StartHeardSoundPulse(sample.SampleDurationSeconds);
                    // The hold counts down by each sample's length and goes negative in silence.
                    // Its magnitude is then how long it has been quiet.
                    _heardHoldRemaining -= sample.SampleDurationSeconds;
                    // The pulse ends with its hold. Past the grace window, a quiet spell as long as the
                    // capture-issue window means no sound is reaching the microphone, until the next pulse.
                    if (_heardHoldRemaining <= 0) IsHearingSound = false;
                    // With a 2 s capture-issue window, a hold of -2.1 flags no sound, while -1.5
                    // does not.
                    if (!_echoVerdictGrace && -_heardHoldRemaining >= TimeSpan.FromTicks(InputLevelService.CaptureIssueTicks).TotalSeconds)
                        NoSoundDetected = true;
                }
            }
        }
        // Runs on every tick, even when the meter is stopped, so the quiet-mic engine name stays
        // current while the hint is shown.
        if (ShowPushedHint) QuietMicContext = InputLevelService.QuietMicEngineName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushInputLevelBar(double level)
    {
        // Bars are only drawn between StartInputLevelMeter and StopInputLevelMeter.
        if (_pushedInputLevelBars is null) return;

        // Shifts the history one slot left and puts the newest level at the end: [a, b, c, d]
        // pushed with e becomes [b, c, d, e].
        Array.Copy(_pushedInputLevelBars, 1, _pushedInputLevelBars, 0, _pushedInputLevelBars.Length - 1);
        // Clamping keeps a visible floor and a full-height cap: 0 draws as 0.03, and 1.7 draws as
        // 1.
        _pushedInputLevelBars[^1] = Math.Clamp(level, 0.03, 1);

        var bars = InputLevelBars;
        // If the bound collection no longer has one bar per history slot, it is refilled with
        // baseline bars before copying.
        if (bars.Count != _pushedInputLevelBars.Length)
            ResetInputLevelBars();

        for (var i = 0; i < bars.Count; i++)
            bars[i] = new InputLevelBar(_pushedInputLevelBars[i]);

        // The same history array is handed to telemetry on every push.
        TelemetryHandler.SetLevelHistory(_pushedInputLevelBars);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetInputLevelBars()
    {
        // Refills the collection with PushedLevelBarCount bars at the 0.08 resting height, which
        // is how the meter looks before sound arrives.
        InputLevelBars.Clear();
        foreach (var index in Enumerable.Range(0, PushedLevelBarCount))
            InputLevelBars.Add(new InputLevelBar(0.08));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnReaderTurnedPageDuringRead(Page page)
    {
        // Follows a page turn by the reader only while an attempt is in the reading phase. The new
        // page's characters are rebuilt plain and the status names its page number.
        if (Phase != AttemptPhase.Reading) return;
        SelectedPage = page;
        BuildReadingText();
        StatusMessage = Ls.Format("nowReading", page.PageNumber);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeReadAloud(ITextToSpeechService tts, ReadAloudSession speaker)
    {
        _tts = tts;
        _speaker = speaker;
        _vm.SpeedOptions = new ObservableCollection<string>(SpeedRates);
        _vm.KaraokeModeOptions =
        [
            ReadingHighlightModes.Characters,
            ReadingHighlightModes.Characters + " + " + ReadingHighlightModes.Words
        ];
        _vm.EchoUnitOptions = new ObservableCollection<string>(EchoUnitDisplay.Labels);

        // A stored index out of range is clamped: index 7 with five rates becomes 4, and -2
        // becomes 0. The rate is then found again by value, and Math.Max turns a miss (-1) into 0.
        var stored = SpeedRates[Math.Clamp(_readAloud.SpeedIndex, 0, SpeedRates.Length - 1)];
        SpeedIndex = Math.Max(0, Array.IndexOf(SpeedRates, stored));
        var storedKaraoke = _readAloud.KaraokeMode;
        // Only the characters-and-words karaoke mode maps to option 1. Every other stored value
        // falls back to characters only.
        KaraokeIndex = storedKaraoke == KaraokeModes.CharactersAndWords ? 1 : 0;
        EchoUnit = EchoSetting.CoerceUnit(_readAloud.EchoUnit);
        // The stored gap is clamped between one gap step and the stored maximum. It must then
        // exactly match one of GapSecondsValues; a value such as 1.25 that is not in the list
        // falls back to 1.0 seconds.
        var storedGap = Math.Clamp(_readAloud.EchoGapSeconds,
            EchoSetting.GapStep, _readAloud.EchoMaxGapSeconds);
        var gapIndex = Array.IndexOf(GapSecondsValues, storedGap);
        EchoGapSeconds = gapIndex >= 0 ? GapSecondsValues[gapIndex] : 1.0;
        _vm.ShowReadAloud = _tts.IsSupported;
        UpdatePlayPauseState();
        // Speed changes are followed only when text-to-speech is supported, while echo changes are
        // always followed.
        if (_tts.IsSupported)
            _readAloud.SpeedChanged += OnReadAloudSpeedChanged;
        _readAloud.EchoChanged += OnReadAloudEchoChanged;
    }

    public bool IsPractice { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsPractice; }
    public bool IsScoring { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsScoring; }
    public bool IsWholeBook { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsWholeBook; }
    public bool IsEchoRead { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsEchoRead; }
    public bool CanUseEchoRead { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanUseEchoRead; }
    public bool CanChangeMode { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanChangeMode; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanChangeMode))]
    private void SetPracticeMode()
    {
        Mode = ReadingMode.Ungraded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanChangeMode))]
    private void SetScoringMode()
    {
        Mode = ReadingMode.Graded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanChangeMode))]
    private void SetWholeBookMode()
    {
        Mode = ReadingMode.WholeBook;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanChangeMode))]
    private void SetEchoReadMode()
    {
        // Echo mode also drops the previous result and reloads the reference text from the current
        // page. The reference becomes null when no page is selected.
        Mode = ReadingMode.EchoGraded;
        ClearResult();
        ReferenceText = CurrentPage?.ReferenceText;
    }

    public ObservableCollection<ReadingChar> ReadingChars { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ReadingChars; }
    public bool IsNotReading { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsNotReading; }
    public bool ShowReadAloud { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowReadAloud; }
    public bool SupportsPause { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.SupportsPause; }
    public string PlayPauseLabel { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.PlayPauseLabel; }
    public bool CanPlayPause { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanPlayPause; }
    public bool IsPreparing { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsPreparing; }
    public bool ShowKaraokeStyle { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowKaraokeStyle; }
    public bool ShowReadPageButtons { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowReadPageButtons; }
    public bool ShowBookScrubber { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowBookScrubber; }
    public bool ShowPageProgress { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowPageProgress; }

    public string VoiceUnavailableOfflineHint { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.VoiceUnavailableOfflineHint; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachVoiceWatch() => _vm.AttachVoiceWatch();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetachVoiceWatch() => _vm.DetachVoiceWatch();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnVoiceUnavailableOffline(object? sender, EventArgs e)
        => Ui(() => _voiceAlerter.Alert(RaiseVoiceUnavailableOffline));
    public bool CanInstallVoice { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanInstallVoice; }
    public string NoVoiceHint { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.NoVoiceHint; }
    public string InstallVoiceLabel { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.InstallVoiceLabel; }
    public string AddVoicesLabel { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.AddVoicesLabel; }
    public ObservableCollection<string> SpeedOptions { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.SpeedOptions; }

    public string EchoGapText { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.EchoGapText; }

    public ObservableCollection<string> EchoUnitOptions { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.EchoUnitOptions; }

    private EchoUnit CurrentEchoUnit { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CurrentEchoUnit; }

    public bool IsEchoInForce { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.IsEchoInForce; }
    public bool ShowEchoSettings { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowEchoSettings; }
    public bool ShowEchoSettingsInPanel { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ShowEchoSettingsInPanel; }
    private double SpeedRate { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.SpeedRate; }
    public ObservableCollection<string> KaraokeModeOptions { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.KaraokeModeOptions; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncKaraokeToEcho() => _vm.SyncKaraokeToEcho();

    /// <summary>
    /// Replaces the reading characters with plain copies in a new collection, which drops every
    /// karaoke and spoken highlight at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildReadingText() => _vm.ReadingChars = new ObservableCollection<ReadingChar>(_vm.ReadingChars.Select(ReadingChar.Plain));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetReadingHighlights()
    {
        // An empty reading text has no highlights, so nothing is rebuilt.
        if (ReadingChars.Count == 0) return;
        BuildReadingText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand]
    private async void PlayPause()
    {
        var session = _speaker;
        if (session.IsPlaying)
        {
            if (session.SupportsPause)
            {
                session.Pause();
                // A pause also suspends book-reading progress. The resume path below restores it
                // with ResumeBookReading.
                SuspendBookReading();
            }
            UpdatePlayPauseState();
            return;
        }

        if (session.IsPaused)
        {
            // A paused session that is no longer active cannot be resumed, so the tap does
            // nothing.
            if (!session.IsActive) return;
            try
            {
                session.Resume();
                await session.UnmuteAsync();
            }
            finally
            {
                _vm.IsPreparing = false;
                UpdatePlayPauseState();
            }
            _readAloud.MarkResumed();
            ResumeBookReading();
            return;
        }

        // Echo results waiting from an earlier pass take priority over the alignments on screen, read before the result is cleared.
        var unitsForEcho = _pendingEchoResults ?? Alignments.ToList();
        ClearResult();
        _turnedDuringRead = false;
        // A new read starts uncut: only a Stop during it makes it incomplete.
        cut = false;
        NotifyAudioState();
        // The reason shown is echo for echo-word mode, then real-time scoring if active, and
        // otherwise record-and-playback.
        if (ReadAloudMode == ReadAloudMode.EchoWord)
            ModeReason = Ls.Str("reasonEcho");
        else if (IsRealtimeScoringActive)
            ModeReason = Ls.Str("reasonRealTime");
        else
            ModeReason = Ls.Str("reasonRecordPlayback");
        ShowReadingCard = true;
        BuildReadingText();

        var page = CurrentPage;
        // Without a current page there is nothing to read, so the run stops before any voice or
        // session setup.
        if (page is null) return;

        // A null book language becomes an empty string. The resolved voice id is passed only when
        // it is non-empty, otherwise null.
        _readAloud.SetVoice(BookLanguage ?? "", _resolvedVoiceId.Length > 0 ? _resolvedVoiceId : null);
        // The sequence holds at most two pages: the current one and, for a source book, the next
        // page in its descriptor when there is one.
        var sequence = new List<Page> { page };
        var nextInBook = IsSourceBook ? ListenSequence.NextPageInDescriptor(page, Books) : null;
        if (nextInBook is not null) sequence.Add(nextInBook);
        // The echo flag is written to the session and kept locally. Echo runs show the page text
        // in the echo aid, while other runs show the mode reason as status.
        var echo = session.Echo = ReadAloudMode == ReadAloudMode.EchoWord;
        if (!echo)
            StatusMessage = ModeReason;
        else
            OnEchoSegmentChanged(page.ReferenceText);
        // The echo reference range is built from the page's normalized units and the units
        // captured before the result was cleared. Outside echo mode the start and end sent to the
        // session are both 0.
        var echoReference = echo
            ? ScoreReadingRules.EchoWordReference(TextUnitSegmenter.NormalizeUnits(page.ReferenceText), unitsForEcho)
            : null;
        // Rich audio is requested only in character-read mode. The speech rate depends on whether
        // this is an echo run.
        await session.StartAsync(sequence, context: new ReadAloudContext(
            SpeechRateFor(_tts, session.Echo), IgnoredPageNumbers,
            _readAloud.WordColorArgb, _readAloud.WordHighlightWidth,
            (float)(echoReference?.Start ?? 0), (float)(echoReference?.End ?? 0),
            null, EchoUnit: EchoUnit, richAudio: ReadAloudMode == ReadAloudMode.CharacterRead,
            EchoGapSeconds: EchoGapSeconds));

        // Reached once the run ends, whether it finished or was stopped.
        _vm.IsPreparing = false;
        NotifyAudioState();
        if (session is ReadAloudSession finished)
            FinishRead(finished);
        // Refreshed once the speaker has ended, so IsReading drops with the run.
        UpdatePlayPauseState();
    }

    public bool HasReadingSelection { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasReadingSelection; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReadingCharTapped(ReadingChar c) => _vm.OnReadingCharTapped(c);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReportUnitTapped(CharAlignment unit) => _vm.OnReportUnitTapped(unit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearSelection()
    {
        // -1 on both ends means no selection. Highlights are reset only if the selection had been
        // read aloud.
        SelectionStart = -1;
        SelectionEnd = -1;
        if (SelectionWasRead)
        {
            ResetReadingHighlights();
            SelectionWasRead = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanStopReading))]
    private void StopReading()
    {
        // Marking the run as cut makes FinishRead count it as incomplete, even if HighlightEnd is
        // already 0.
        cut = true;
        _comprehensionStarted = false;
        _pendingAdvanceComprehension = null;
        // Both the text-to-speech service and the read-aloud session are stopped, and any
        // comprehension check that was due after the read is dropped.
        _tts.Stop();
        _speaker.Stop();
        _vm.IsPreparing = false;
        HighlightEnd = 0;
        SelectionStart = -1;
        SelectionEnd = -1;
        CurrentCharIndex = -1;
        // The characters read keep their spoken mark, but none stays lit.
        foreach (var c in ReadingChars) c.IsKaraokeHighlighted = false;
        SelectionWasRead = false;
        ShowReadingCard = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FinishRead(ReadAloudSession session)
    {
        if (!ReferenceEquals(session, _speaker)) return;
        var complete = HighlightEnd == 0 && !cut;
        var echo = session.Echo;
        _speaker.End();

        if (complete)
        {
            _completedReads++;
            // The suppressed-sound cue is shown at most once. Both flags are cleared, and the
            // stored cue is used, or the default text when none is stored.
            if (_soundSuppressed)
            {
                _soundSuppressed = false;
                if (_soundMissingShown)
                {
                    _soundMissingShown = false;
                    SetStatus(_soundSuppressedActiveCue ?? Ls.Str("readAnyway"));
                }
            }
        }

        if (Mode == ReadingMode.WholeBook && SelectedBook?.Id is { } bookId)
            _ = _wholeBookSaver.SaveAsync(bookId);

        // Listening is recorded, and a review prompt may follow, only for complete runs while
        // read-aloud is shown. Both tasks are fire-and-forget.
        if (complete && ShowReadAloud)
        {
            MarkListenedHere();
            _ = _activity.RecordAsync("listening");
            _ = _review.MaybeAfterPeakSessionAsync(null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReportProgress(double pageFraction)
    {
        // Progress is tracked only for books of more than one page with read-aloud shown and a
        // current page.
        if (!ShowReadAloud || Pages.Count <= 1 || CurrentPage is not { } page) return;
        UpdateBookPosition(CurrentPageIndex, pageFraction);
        // Converts the page fraction to characters: 0.5 of a 120-character page gives 60. A null
        // reference gives 0.
        BookProgress = pageFraction * (page.ReferenceText?.Length ?? 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBookPosition(int pageIndex, double pageFraction)
    {
        // A single-page book has no overall position, so its text is cleared.
        if (Pages.Count <= 1) { BookPositionText = null; return; }
        var overall = OverallSpokenFraction(pageIndex, pageFraction, IsSourceBook ? ListenSequence.Descriptor(Books) : [], Pages.Count);
        // The overall fraction becomes a rounded percentage: 0.374 shows as 37 and 0.375 as 38.
        BookPositionText = Ls.Format("readingOfBook",
            (int)Math.Round(overall * 100));
    }

    // Scrubber drag: restart the book read at that fraction's page.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async void SeekToBookFraction(double fraction)
    {
        // Seeking applies only to books of more than one page with read-aloud shown.
        if (Pages.Count <= 1 || !ShowReadAloud) return;
        // A read under way is stopped, and has ended, before the new one starts.
        if (_speaker.IsActive) StopReading();
        while (_speaker.IsActive) await Task.Delay(20);
        // BookSeek maps the fraction to a page index, using the source book's descriptor when
        // there is one. The new page is selected and its index set before the fresh read starts.
        var (index, _) = BookSeek(fraction, IsSourceBook ? ListenSequence.Descriptor(Books) : [], Pages.Count);
        SelectedPage = Pages[index];
        CurrentPageIndex = index;

        ClearResult();
        ClearComprehension();
        // PlayPause is not awaited. It finds the session idle and starts a new read of the chosen
        // page.
        PlayPause();
    }
    public ObservableCollection<ReportLineVm> ReportLines { [MethodImpl(MethodImplOptions.NoInlining)] get => ReadingReportPresentation.ReportLines; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildReport(string? reference, IReadOnlyList<CharAlignment> alignments, IReadOnlyList<TranscriptSegment> segments)
        => _vm.BuildReport(reference, alignments, segments);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildWords(ReportLineVm line, List<CharAlignment> units, IReadOnlyList<LineAudioMapper.LineRange?> unitRanges)
        => _vm.BuildWords(line, units, unitRanges);

    private bool HasPhoneticAid { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.HasPhoneticAid; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Ui(Action action)
    {
        // On the dispatcher thread the action runs at once. Otherwise it is queued at normal
        // priority and runs later, so state checked by the caller may have changed by then.
        // OnLiveSessionFailed checks again for that reason.
        if (_dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(global::Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () => action());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearReaderUx()
    {
        // Dropping pending echo results makes the next read use the new page's own alignments
        // instead of an earlier page's.
        _pendingEchoResults = null;
        AppVoicePeaks = [];
        ToneAnalysis = null;
        ToneStatus = null;
        RecordingSaved = null;
        // Also stops any auto-advance countdown, so a page change never carries a pending advance
        // over to the new page.
        ClearPendingAdvance();
        NotifyUserAudioButtons();
    }

    private bool CanAnalyzeTones { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.CanAnalyzeTones; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyToneNotes(ToneAnalysis analysis) => _vm.ApplyToneNotes(analysis);
    public IReadOnlyList<ReadingLevelOption> ReadingLevelOptions { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.ReadingLevelOptions; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeTypeScale() => _vm.InitializeTypeScale();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyTypeScale() => _vm.ApplyTypeScale();

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanIncreaseTextSize))]
    private void IncreaseTextSize() => SetTypeScale(TypeScaleLevel + 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    [RelayCommand(CanExecute = nameof(CanDecreaseTextSize))]
    private void DecreaseTextSize() => SetTypeScale(TypeScaleLevel - 1);

    public string UnfinishedDiscardConfirmBody { [MethodImpl(MethodImplOptions.NoInlining)] get => _vm.UnfinishedDiscardConfirmBody; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshUnfinishedRecordings() => _vm.RefreshUnfinishedRecordings();
}
