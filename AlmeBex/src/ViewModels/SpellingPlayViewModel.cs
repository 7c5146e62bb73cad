using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Spelling;
using AlmeBex.Core.Games;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Text;
using AlmeBex.Core.Models;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Services;
using AlmeBex.Core.Sharing;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.ViewModels.Navigation;
using AlmeBex.Services;
using AlmeBex.Services.Voice;

namespace AlmeBex.ViewModels;

public sealed partial class SpellingPlayViewModel : ObservableObject, IReleasablePreviewHost
{
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly ISpellingSessionRepository _sessions;
    private readonly IHandwritingAssessor _assessor;
    private readonly FirstRunFastPathTracker _firstRun;
    private readonly ExamplePreviewTracker _examplePreview;
    private readonly IAudioService _audio;
    private readonly IAsrService _asr;
    private readonly ILogger<SpellingPlayViewModel> _logger;
    private readonly ITextToSpeechService? _tts;
    private readonly IReadAloudSpeaker? _speaker;
    private readonly IReadAloudSettings? _readAloud;
    private readonly IAudioDecoder? _decoder;
    private readonly IPinyinService? _pinyin;
    private readonly IImageCaptureService? _imageCapture;
    private readonly IWebcamCaptureService? _webcam;
    private readonly IFilePickerService? _filePicker;
    private readonly IAppSettingsLauncher? _appSettings;
    private readonly IListenPermissionGate? _listenGate;
    private readonly ILanguageService? _language;
    private readonly DispatcherQueue? _ui;
    private readonly IBlobStorageService? _blobs;
    private readonly IAuthService? _auth;
    private readonly IPinyinVisibilitySettings? _pinyinSettings;
    private readonly IPinyinMasteryService? _mastery;
    private readonly AlmeBex.Core.CloudBackend.Reading.IRecordingUploadPreparer? _uploadPreparer;
    private readonly ISkippedWordRepository? _skipped;
    private readonly IAppReviewPrompts? _review;
    private readonly IVelbelorTelemetry? _telemetry;
    private readonly ISessionRepository? _readingSessions;
    private readonly IViewSelectionMemory? _selectionMemory;

    private SpellingPlayRequest? _request;
    /// <summary>
    /// Starts empty rather than null, so index checks against _words.Count are valid before any
    /// words load.
    /// </summary>
    private IReadOnlyList<AlmeBex.Core.CloudBackend.Models.SpellingWord> _words = Array.Empty<AlmeBex.Core.CloudBackend.Models.SpellingWord>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBlocked))]
    [NotifyPropertyChangedFor(nameof(IsPhotoCapture))]
    [NotifyPropertyChangedFor(nameof(IsTestDictation))]
    [NotifyPropertyChangedFor(nameof(IsTestIntro))]
    [NotifyPropertyChangedFor(nameof(IsResults))]
    [NotifyPropertyChangedFor(nameof(IsSayRepeatChecking))]
    [NotifyPropertyChangedFor(nameof(IsSayRepeatWord))]
    [NotifyPropertyChangedFor(nameof(IsSayRepeatIntro))]
    [NotifyPropertyChangedFor(nameof(IsWriteIntro))]
    [NotifyPropertyChangedFor(nameof(IsSayRepeatSummary))]
    private SpellingPlayStep _step;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _busyMessage;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>The page heading — "Practise the words" for a practice play, otherwise
    /// the lesson's "Week 1 Spelling".</summary>
    [ObservableProperty]
    private string _modeHeading;

    [NotifyPropertyChangedFor(nameof(HasLessonTitle))]
    [ObservableProperty]
    private string _lessonTitle;

    [ObservableProperty]
    private string? _blockedText;

    /// <summary>
    /// False when there is no language service, for any English language, and for Chinese.
    /// </summary>
    private bool ShowTranslation =>
        _language is not null
        && !_language.EffectiveTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)
        && !_language.EffectiveTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase); // Simplified hides English

    // The shell closes the page when the person finishes the results screen.
    public event EventHandler? CloseRequested;

    public bool IsWriteIntro => Step is SpellingPlayStep.IntroPick or SpellingPlayStep.IntroPractice;

    public bool IsSayRepeatIntro => Step is SpellingPlayStep.SayRepeatIntroPick
        or SpellingPlayStep.SayRepeatIntroFade;

    public bool IsSayRepeatWord => Step == SpellingPlayStep.SayRepeatWord;

    public bool IsSayRepeatChecking => Step == SpellingPlayStep.SayRepeatDone;

    public bool IsSayRepeatSummary => Step == SpellingPlayStep.SayRepeatSummary;

    // Take the Test has its own stages: the intro page, then the dictation.
    public bool IsTestIntro => Step == SpellingPlayStep.TestIntro;

    public bool IsTestDictation => Step is SpellingPlayStep.Dictation or SpellingPlayStep.DictationFade;

    public bool IsPhotoCapture => Step == SpellingPlayStep.SessionPhoto;

    public bool IsResults => Step == SpellingPlayStep.Results;

    public bool IsBlocked => Step == SpellingPlayStep.Blocked;

    public bool HasLessonTitle => !string.IsNullOrWhiteSpace(LessonTitle);

    public AlmeBex.Services.PhotoOrigin PhotoOrigin { get; private set; }

    /// <summary>The words being practiced, in lesson order.</summary>
    public ObservableCollection<SpellingHubWord> Words { get; } = new();

    private readonly TapToHearSpeaker _tapToHear;

    // The play-side tap-a-word-to-hear, available before login.
    public bool CanTapToHear => _tapToHear.IsAvailable;

    /// <summary>
    /// Pushes the current pinyin visibility mode to the mastery service. Without that service this
    /// does nothing.
    /// </summary>
    public void OnLeaving() => _mastery?.SyncFadeFrom(PinyinMode);

    public void StopSpeaking() => _tapToHear.Stop();

    /// <summary>
    /// Steps outside the intros, dictation and Say I Say, such as Results or the photo step, report
    /// a null variant.
    /// </summary>
    public void CancelPractice() => TrackWhere("spelling_exit", reason: "tap_back_exit", variant:
    Step switch
    {
        SpellingPlayStep.IntroPick or SpellingPlayStep.IntroPractice => "write_intro",
        SpellingPlayStep.TestIntro or SpellingPlayStep.Dictation
            or SpellingPlayStep.DictationFade => "test_dictation",
        SpellingPlayStep.SayRepeatIntroPick or SpellingPlayStep.SayRepeatIntroFade
            or SpellingPlayStep.SayRepeatWord or SpellingPlayStep.SayRepeatDone => "say_and_say",
        _ => null,
    });

    public ObservableCollection<PendingPhoto> PendingPhotos { get; } = new();
    private const int MaxPhotos = 3;
    /// <summary>
    /// Holds the raw bytes in the same order as PendingPhotos; this is what gets submitted.
    /// </summary>
    private readonly List<byte[]> _photos = new();

    [NotifyPropertyChangedFor(nameof(HasPhotos))]
    [NotifyPropertyChangedFor(nameof(CanAddPhoto))]
    [ObservableProperty]
    private int _photoCount;

    [ObservableProperty]
    private string _photoCountText;

    [ObservableProperty]
    private bool _cameraAccessDenied;

    [ObservableProperty]
    private string _photoInstructionText;

    public bool HasPhotos => PendingPhotos.Count > 0;
    /// <summary>
    /// With MaxPhotos at 3, this turns false once three previews are pending.
    /// </summary>
    public bool CanAddPhoto => PendingPhotos.Count < MaxPhotos;

    /// <summary>True where this build has its own camera UI.</summary>
    public bool CameraSupported => _imageCapture is not null;

    /// <summary>The built-in webcam modal; on other targets the page uses the OS camera popup.</summary>
    public bool WebcamSupported => _webcam is not null;

    /// <summary>
    /// With no exception, native_type is null and native_message is an empty string.
    /// </summary>
    private void TrackPhotoCapture(string source, string outcome, Exception? ex = null) => TrackWhere(
        "spelling_photo_capture",
        uatSurface: "web_spelling_practice",
        uatRoute: "/uat/spelling/write-photo",
        uatActionSource: UatActionSource.Direct,
        uatContext: ("spelling_capture_source", source),
        ("outcome", outcome), ("native_type", ex?.GetType().Name),
        ("native_message", ex?.Message ?? ""));

    /// <summary>The "Settings" jump appears once the built-in picker has refused.</summary>
    public bool CanOpenSettings => _appSettings is not null && CameraAccessDenied;

    private void EnterPhotoCapture()
    {
        // Resets the camera-denied flag, which hides the Settings jump until the picker refuses
        // again. PhotoCount is resynced from previews kept from an earlier visit.
        IsBusy = false;
        PhotoInstructionText = UserSettings.T("spelling.photo_instruction");
        CameraAccessDenied = false;
        PhotoCount = PendingPhotos.Count;
    }

    private void AddPhoto(byte[] bytes) => AddPendingPreview(bytes);

    private async void AddPendingPreview(byte[] bytes)
    {
        var item = new PendingPhoto { Bytes = bytes, Index = PendingPhotos.Count };
        await using (var stream = new MemoryStream(bytes))
        {
            var bitmap = new BitmapImage();
            // Scale the image down to the thumbnail in logical pixels, so the
            // preview doesn't blow up on high-density displays.
            bitmap.DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical;
            // 180 is the thumbnail width in logical pixels; the height follows the image's aspect
            // ratio.
            bitmap.DecodePixelWidth = 180;
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            item.Preview = bitmap;
        }
        // Only retained once the preview has accepted the image — a stream it
        // rejected must not survive to be included in the submission.
        _photos.Add(bytes);
        RunOnUi(() =>
        {
            PendingPhotos.Add(item);
            NotifyPhotoCountChanged();
        });
    }

    public void ReleasePreviews()
    {
        // Iterates a snapshot of the list. Only the preview images are released; the bytes in
        // _photos stay for submission.
        foreach (var photo in PendingPhotos.ToArray()) photo.Preview = null;
    }

    /// <summary>Discards one pending photo.</summary>
    public void RemovePendingPhoto(int index)
    {
        // An index outside 0..PendingPhotos.Count-1 is ignored rather than thrown on. The bound
        // comes from the preview list, so the two lists are expected to be the same length.
        if (index < 0 || index >= PendingPhotos.Count) return;
        // _photos and PendingPhotos are parallel lists, so index i in one must be the same photo
        // as index i in the other. Removing from only one list would make the submitted photos
        // differ from the ones previewed.
        _photos.RemoveAt(index);
        PendingPhotos.RemoveAt(index);
        NotifyPhotoCountChanged();
    }

    /// <summary>One card per assessed word, in lesson order.</summary>
    public ObservableCollection<SpellingResultCard> ResultCards { get; } = new();

    /// <summary>The finished session's photos, as signed URLs — what the lightbox swipes through.</summary>
    public ObservableCollection<string> SubmittedPhotoUrls { get; } = new();

    [ObservableProperty]
    private bool _hasSubmittedPhotos;

    /// <summary>The words, for a feedback report's context.</summary>
    public string ReportContextWords =>
        string.Join("; ", _words?.Select(w => w.WordText) ?? []);

    /// <summary>The Results headline ahead of the mark.</summary>
    [ObservableProperty]
    private string _resultsHeaderText;

    [ObservableProperty]
    private string _overallEmoji;

    [ObservableProperty]
    private string _overallMarkText;

    [ObservableProperty]
    private string _overallFeedback;

    // The always-visible headline line above the ledger.
    [ObservableProperty]
    private string _headlineText;

    [ObservableProperty]
    private bool _hasHeadline;

    // Gates the report-feedback link; hidden is the fallback.
    [ObservableProperty]
    private bool _isOverallFeedbackReportable;

    [ObservableProperty]
    private string? _overallFeedbackReportableText;

    private IReadOnlyList<TtsVoice>? _spellingVoices;
    private string? _resolvedVoiceLanguage;
    private string? _resolvedVoiceId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RepeatWordCountText))]
    private double _repeatWordCount = 1;

    private IReadOnlySet<string>? _pinyinMastered;
    private readonly HashSet<string> _pinyinRevealed = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRevealSayPinyin))]
    private bool _sayHasPinyinText;

    /// <summary>
    /// Can equal _words.Count, which marks the end of the run-through.
    /// </summary>
    private int _sayIndex;
    private bool _sayBusy;
    private CancellationTokenSource? _sayRecordCts;
    private CancellationTokenSource? _saySpeakCts;
    private volatile bool _sayCancelled;
    private volatile bool _sayPauseRequested;
    private Task? _sayLoop;
    private SequentialScoreChain? _sayChainField;
    private readonly List<SayItemResult> _sayPendingResults = new();
    private readonly SpokenClipBuilder _sayClip;
    private DateTimeOffset? _sayStartedAt;
    /// <summary>
    /// Accumulates across all words of a run and is written under its own lock.
    /// </summary>
    private readonly List<CharAlignment> _sayAlignments = new();

    [ObservableProperty]
    private string _sayWordText;

    [ObservableProperty]
    private string? _sayPinyin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRevealSayPinyin))]
    private bool _hasSayPinyin;

    [ObservableProperty]
    private string? _sayEnglish;

    [ObservableProperty]
    private bool _hasSayEnglish;

    [ObservableProperty]
    private string _sayProgressText;

    [ObservableProperty]
    private bool _isSaySpeaking;

    [ObservableProperty]
    private bool _isSayRecording;

    [ObservableProperty]
    private bool _isSayPaused;

    [ObservableProperty]
    private string _sayCheckingText;

    [ObservableProperty]
    private string _saySummaryEmoji;

    [ObservableProperty]
    private string _saySummaryText;

    [ObservableProperty]
    private string _saySummaryMarkText;

    [ObservableProperty]
    private string _saySummaryCountText;

    private int _dictIndex;
    private int _dictGeneration;
    private CancellationTokenSource? _dictCts;

    [NotifyPropertyChangedFor(nameof(PauseSecondsText))]
    [ObservableProperty]
    private double _pauseSeconds;

    [ObservableProperty]
    private string _dictationProgressText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDictationPlaying))]
    private bool _isDictationPaused;

    [ObservableProperty]
    private bool _isDictationAllRead;

    [ObservableProperty]
    private string _selectedRepetitionOption;

    [ObservableProperty]
    private string _writeInstructionText;

    // The speed slider is kept as the engine's multiplier; the page displays it as seconds.
    public double SayingSpeed
    {
        set
        {
            _sayingSpeed = value;
            OnPropertyChanged(nameof(SayingSpeedText));
        }
    }

    /// <summary>
    /// A zero or negative seconds value falls back to the "slow" wording instead of showing a
    /// number.
    /// </summary>
    public string SayingSpeedText =>
        SpellingPlayViewModel.AudioSecondsFor(_sayingSpeed) is var seconds
            and > 0
            ? UserSettings.T("spelling.audio_seconds").Replace("{0}", seconds.ToString())
            : UserSettings.T("spelling.speed_slow");

    /// <summary>
    /// The slider value is truncated, so 2.7 reads "2x".
    /// </summary>
    public string RepeatWordCountText => $"Each word will be spoken {(int)RepeatWordCount}x.";

    /// <summary>Runs on the UI thread. In tests — and on the unlikely chance an
    /// event arrives without a dispatcher — it runs inline, so the
    /// ViewModel stays plainly testable.</summary>
    private void RunOnUi(Action action)
    {
        // Off the UI thread the action is queued and runs later, so anything it sets is not yet
        // visible when RunOnUi returns. On the UI thread, or with no dispatcher, it runs before
        // returning.
        if (_ui is not null && !_ui.HasThreadAccess)
            _ = _ui.TryEnqueue(() => action());
        else
            action();
    }

    private static void TryDelete(string? path)
    {
        // A null path or a missing file is a no-op. I/O and access failures are swallowed; other
        // exceptions still propagate.
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // a leftover temp file
    }

    /// <summary>
    /// Pinyin is shown when no visibility settings service is supplied.
    /// </summary>
    private PinyinVisibility PinyinMode => _pinyinSettings?.Mode ?? PinyinVisibility.Always;

    private void ApplyPinyinFadeToWords()
    {
        // A faded word shows its pinyin as a cue with a reveal pill; a hidden one shows none.
        foreach (var w in Words)
            (w.PinyinFaded, w.PinyinRevealed) = PinyinFade.StateFor(PinyinMode, _mastery?.MasteredWordSet, w.WordText);
        // Result cards are refreshed too, so a mastery set that arrives late fades the results the
        // same way as the word list.
        for (var i = 0; i < ResultCards.Count; i++)
            ResultCards[i] = ResultCards[i] with
            {
                HasPinyin = !string.IsNullOrEmpty(ResultCards[i].Pinyin)
                    && PinyinFade.StateFor(PinyinMode, _mastery?.MasteredWordSet, ResultCards[i].WordText) is (false, true),
            };
    }

    public bool ShowRevealSayPinyin =>
        true;

    private void ApplySayPinyinFade(string wordText, string pinyin)
    {
        var (faded, revealed) = PinyinFade.StateFor(PinyinMode, _mastery?.MasteredWordSet, wordText);
        SayPinyin = pinyin;
        HasSayPinyin = !string.IsNullOrEmpty(pinyin) && (faded || revealed);
        SayHasPinyinText = revealed;
    }

    [RelayCommand]
    private void RevealSayPinyin()
    {
        // Falls back to the pinyin already shown when there is no pinyin service or it returns
        // null.
        SayHasPinyinText = true;
        SayPinyin = CurrentSayWord?.Pinyin ?? SayPinyin;
    }

    // ----- Say the Word + Say I Say -----

    private SequentialScoreChain SayChain => _sayChainField ?? throw new InvalidOperationException("SayChain used before it was set");

    /// <summary>The card-per-word results list. Word/Score/ScoreText render as a card line,
    /// Tone/Together as markup content.</summary>
    public ObservableCollection<SayItemResult> SayItemResults { get; } = new();

    /// <summary>
    /// Null when _sayIndex equals or exceeds the word count, which is how the end of a run-through
    /// shows up.
    /// </summary>
    private AlmeBex.Core.CloudBackend.Models.SpellingWord? CurrentSayWord =>
        _sayIndex < _words.Count ? _words[_sayIndex] : null;

    /// <summary>Lands on the current word and re-reads its pinyin fade.</summary>
    private void ShowCurrentSayWord()
    {
        var word = CurrentSayWord;
        // Once _sayIndex has run past the last word, this moves to the summary instead of showing
        // a word.
        if (word is null) { QueueSayRepeatSummary(); return; }
        SayWordText = word.WordText;
        ApplySayPinyinFade(word.WordText, word.Pinyin);
        SayEnglish = word.English;
        // The English line shows only when the UI language allows translations and the word has
        // non-blank translation text.
        HasSayEnglish = ShowTranslation && !string.IsNullOrWhiteSpace(SayEnglish);
        // The display is 1-based, so index 0 of 5 words reads "1 of 5".
        SayProgressText = $"{_sayIndex + 1} of {_words.Count}";
        Step = SpellingPlayStep.SayRepeatWord;
    }

    /// <summary>Cuts the in-flight read-aloud + record + its speak chain. Results
    /// already collected for the current word are dropped, since it is re-read
    /// from the top on resume.</summary>
    [RelayCommand]
    private void PauseSayRepeat()
    {
        _sayPauseRequested = true;
        _saySpeakCts?.Cancel();
        if (CurrentSayWord is { } word)
        {
            // Removal matches on word text, not position. Cards for an earlier word with the same
            // text are dropped too.
            _sayPendingResults.RemoveAll(r => r.Text == word.WordText);
            // Walks backwards so RemoveAt does not shift the indexes still to be visited.
            for (var i = SayItemResults.Count - 1; i >= 0; i--)
                if (SayItemResults[i].Text == word.WordText) SayItemResults.RemoveAt(i);
        }
        StopSaySpeak();
    }

    /// <summary>Ends the current word's recording early, so it is scored now.</summary>
    [RelayCommand]
    private void DoneSpeaking()
    {
        // Clears any pause request before ending the recording.
        _sayPauseRequested = false;
        _sayRecordCts?.Cancel();
    }

    private void StopSaySpeak()
    {
        SayChain.Cancel();
        _sayLoop = null;
    }

    private void EnqueueSayScore(AlmeBex.Core.CloudBackend.Models.SpellingWord word, string path)
    {
        // The language is taken now: the run has moved on to the next word by the time this scores.
        var language = SayLanguage;
        SayChain.Enqueue(async item =>
        {
            // The recording is transcribed in the word's language, then aligned unit by unit
            // against the word.
            var transcript = await _asr.TranscribeAsync(path, language, item.Token);
            var alignments = TextAligner.Align(SayUnits(word.WordText), SayUnits(transcript.Text ?? ""));
            // _sayAlignments collects alignments from every word in the run; Assemble marks the
            // last run in it, the current word's.
            IReadOnlyList<CharAlignment> all;
            lock (_sayAlignments)
            {
                _sayAlignments.AddRange(alignments);
                all = _sayAlignments.ToList();
            }
            var (marks, matched) = SayingCardMarks.Assemble(word.WordText, all, throughTones: true);
            TryDelete(path);
            RunOnUi(() => AddSayResult(word, marks, matched, alignments, transcript.Text));
        });
    }

    private void EnqueueSayMiss(AlmeBex.Core.CloudBackend.Models.SpellingWord word) =>
        SayChain.Enqueue(_ => RunOnUi(() => AddSayMiss(word)));

    /// <summary>The finished card for a word that was never heard, built through the
    /// same mark assembly as a scored round.</summary>
    private void AddSayMiss(AlmeBex.Core.CloudBackend.Models.SpellingWord word)
    {
        var a = SayingCardMarks.MissAlignments(word.WordText);
        IReadOnlyList<CharAlignment> all;
        lock (_sayAlignments)
        {
            _sayAlignments.AddRange(a);
            all = _sayAlignments.ToList();
        }
        // A missed word is always assembled with throughTones set to true.
        var (marks, matched) = SayingCardMarks.Assemble(word.WordText, all, throughTones: true);
        AddSayResult(word, marks, matched, a, null);
    }

    /// <summary>One word's card from its marks; a word with no marks waits in the pending list.</summary>
    private void AddSayResult(AlmeBex.Core.CloudBackend.Models.SpellingWord word, SayingMarks marks, int matched,
        IReadOnlyList<CharAlignment> alignments, string? said)
    {
        var expected = alignments.Count(x => x.Kind != AlignmentType.Inserted);
        var pct = expected == 0 ? 0 : 100.0 * matched / expected;
        var result = new SayItemResult
        {
            Text = word.WordText,
            Pinyin = word.Pinyin,
            English = ShowTranslation ? word.English : null,
            IsCorrect = marks.Classifier == "correct",
            VerdictEmoji = marks.Classifier switch { "correct" => "✅", "close" => "🙂", "partial" => "🤏", _ => "❌" },
            AlignmentPct = pct,
            Points = (int)Math.Round(pct),
            WhatYouSaid = marks.Classifier == "correct" ? null : said,
            ToneNotes = marks.Together is null ? [] : ["Said whole, in one go."],
        };
        SayItemResults.Add(result);
        if (marks.Classifier is null && marks.Together is null)
            lock (_sayPendingResults) _sayPendingResults.Add(result);
    }

    /// <summary>A word or transcript as comparable units: lower-case letters and digits, one text element each.</summary>
    private static IReadOnlyList<string> SayUnits(string text)
    {
        var units = new List<string>();
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text.ToLowerInvariant());
        while (e.MoveNext())
            if (e.GetTextElement() is var unit && unit.Any(char.IsLetterOrDigit))
                units.Add(unit);
        return units;
    }

    private string SayLanguage
    {
        get
        {
            // Both checks throw rather than guess a language. For example, with 4 words and
            // _sayIndex at 4 the message reads "outside 0..3".
            var voices = _spellingVoices ?? throw new InvalidOperationException("SayLanguage read before repeat setup resolved the voice");
            if (_sayIndex < 0 || _sayIndex >= _words.Count)
                throw new InvalidOperationException($"SayLanguage read with _sayIndex {_sayIndex} outside 0..{_words.Count - 1}");
            return voices.FirstOrDefault()?.Language ?? _request?.Language ?? "";
        }
    }

    /// <summary>On-screen progress for a run-through (done = words scored so far;
    /// call BEFORE enqueueing the new word).</summary>
    private void UpdateSayCheckingText(int done) =>
        SayCheckingText = Words.Count <= 1 ? "Checking word..." : $"Checking word {done + 1} of {Words.Count}...";

    /// <summary>Exit / before a fresh setup: kill the speak chain + recorder and
    /// release the mic. Finished cards survive; only a Start clears them.</summary>
    private void CancelSayRepeat()
    {
        _sayPauseRequested = false;
        StopSaySpeak();
        if (_sayRecordCts is { })
        {
            _sayRecordCts.Cancel();
            // Disposed and nulled after the cancel, so a second CancelSayRepeat skips it instead
            // of cancelling a disposed source.
            _sayRecordCts.Dispose();
            _sayRecordCts = null;
        }
    }

    // ----- Take the Test -----

    public string PauseSecondsText => $"{(int)PauseSeconds} seconds";

    private bool _isDictationPlaying;

    public bool IsDictationPlaying { get => _isDictationPlaying; private set => SetProperty(ref _isDictationPlaying, value); }

    private void RunDictationFrom(int index)
    {
        TrackWhere(
            "spelling_dictation_start",
            uatSurface: "web_spelling_practice",
            uatRoute: "/uat/spelling/start");
        _ = DictateAsync(index);
    }

    private string BuildWriteInstructionText()
    {
        var n = WriteRepetitions;
        // More than one repetition picks the plural template. For example, 3 gives
        // "spelling.time_times" with "3" filled in.
        var templateKey =
            n > 1 ? "spelling.time_times" : "spelling.time_time";
        var time =
            UserSettings.T(templateKey).Replace("{0}", n.ToString());
        var response =
            UserSettings.T("spelling.click_when_written");
        return UserSettings.T("spelling.write_instruction").Replace("{0}", time)
            .Replace("{1}", response);
    }

    /// <summary>Starts a fresh round at the same word.</summary>
    [RelayCommand]
    private void RepeatDictationWord() => RunDictationFrom(_dictIndex);

    /// <summary>Back a word.</summary>
    [RelayCommand]
    private void PreviousDictationWord() => RunDictationFrom(_dictIndex > 0 ? _dictIndex - 1 : 0);

    /// <summary>Advance past a word without waiting out its pause.</summary>
    [RelayCommand]
    private void NextDictationWord() => RunDictationFrom(_dictIndex + 1);

    /// <summary>Stop in the middle of a round and show the results.</summary>
    [RelayCommand]
    private void FinishDictation() => FinishTest();

    /// <summary>Opens the spelling hub on the list being practised.</summary>
    [RelayCommand]
    private void ShowMyWordList()
    {
        if (_request is { } request && _auth?.CurrentUserId is { } userId)
            _selectionMemory?.Remember(userId, new SpellingSelection(request.BookId, request.SectionIndex));
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("SpellingHub")));
    }

    /// <summary>Opens the app's Help page.</summary>
    [RelayCommand]
    private void ShowHelpPrinciples() => WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("Help")));

    [RelayCommand]
    private void PauseDictation()
    {
        // A null token source, meaning nothing is running, is tolerated, and the paused state is
        // still set.
        _dictCts?.Cancel();
        IsDictationPaused = true;
        RunOnUi(() => IsDictationPlaying = false);
    }

    [RelayCommand]
    private void ResumeDictation() => RunDictationFrom(_dictIndex);

    private void CancelDictation() => _dictCts?.Cancel();

    public IReadOnlyList<string> RepetitionOptions { get; } = new[] { "1x", "2x", "3x" };

    /// <summary>
    /// Any option other than "2x" or "3x", including null, counts as 1.
    /// </summary>
    private int WriteRepetitions =>
        SelectedRepetitionOption == "2x" ? 2 : SelectedRepetitionOption == "3x" ? 3 : 1;

    /// <summary>Rewrites the write instruction line for the selected repetitions.</summary>
    private void UpdateWriteInstruction() => WriteInstructionText = BuildWriteInstructionText();

    partial void OnSelectedRepetitionOptionChanged(string value)
    {
        this.UpdateWriteInstruction();
    }

    public SpellingPlayViewModel(
        IBookRepository books,
        IPageRepository pages,
        ISpellingSessionRepository sessions,
        IHandwritingAssessor assessor,
        IAudioService audio,
        IAsrService asr,
        ILogger<SpellingPlayViewModel> logger,
        ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null,
        IAudioDecoder? decoder = null,
        IPinyinService? pinyin = null,
        IImageCaptureService? imageCapture = null,
        IFilePickerService? filePicker = null,
        IAppSettingsLauncher? appSettings = null,
        ILanguageService? language = null,
        IBlobStorageService? blobs = null,
        IReadAloudSpeaker? speaker = null,
        IWebcamCaptureService? webcam = null,
        IAuthService? auth = null,
        IPinyinVisibilitySettings? pinyinSettings = null,
        IPinyinMasteryService? mastery = null,
        AlmeBex.Core.CloudBackend.Reading.IRecordingUploadPreparer? uploadPreparer = null,
        ISkippedWordRepository? skipped = null,
        ISessionRepository? readingSessions = null,
        IVelbelorTelemetry? telemetry = null,
        IAppReviewPrompts? review = null,
        IListenPermissionGate? listenGate = null,
        FirstRunFastPathTracker? firstRun = null,
        ExamplePreviewTracker? examplePreview = null,
        IViewSelectionMemory? selectionMemory = null)
    {
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _skipped = skipped;
        _readingSessions = readingSessions;
        _telemetry = telemetry;
        _assessor = assessor;
        _firstRun = firstRun!;
        _examplePreview = examplePreview!;
        _audio = audio;
        _asr = asr;
        _logger = logger;
        _tts = tts;
        _speaker = speaker;
        _readAloud = readAloud;
        _decoder = decoder;
        _blobs = blobs;
        _pinyin = pinyin;
        _auth = auth;
        _imageCapture = imageCapture;
        _webcam = webcam;
        _filePicker = filePicker;
        _appSettings = appSettings;
        _listenGate = listenGate;
        _language = language;
        _pinyinSettings = pinyinSettings;
        _mastery = mastery;
        _uploadPreparer = uploadPreparer;
        _review = review;
        _selectionMemory = selectionMemory;
        // Captured here so photo and scoring callbacks that arrive off the UI
        // thread are marshalled back through RunOnUi; without a dispatcher they
        // run inline.
        _ui = DispatcherQueue.GetForCurrentThread();
        // Speaker and read-aloud settings may be null here; tap-to-hear reports through
        // CanTapToHear whether it can speak.
        _tapToHear = new(tts ?? new NoOpTextToSpeechService(), readAloud ?? new NoOpReadAloudSettings(), logger);
    }
}
