using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Spelling;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Sharing;
using AlmeBex.Core.Spelling;
using static AlmeBex.Core.Spelling.SpellingMarks;
using AlmeBex.Core.Teaching;
using AlmeBex.Services;
using AlmeBex.Core.Services;
using AlmeBex.Services.Voice;
using AlmeBex.Telemetry;
using Velbelor.Telemetry;

namespace AlmeBex.ViewModels;

/// <summary>
/// Backs <c>SpellingSessionReportPage</c>. Loads one spelling session with its
/// handwriting sheet photos, per-word marks and reader comments, and shows the
/// whole report in one scroll view, one <see cref="SpellingDetailWordCard"/> per
/// spelling word.
/// </summary>
public sealed partial class SpellingSessionReportViewModel : ObservableObject
{
    private readonly AlmeBex.Services.IImageCaptureService _imageCapture;
    private readonly AlmeBex.Services.IWebcamCaptureService _webcam;
    private readonly AlmeBex.Services.IFilePickerService _filePicker;
    private readonly Velbelor.Telemetry.IVelbelorTelemetry _telemetry;

    private readonly ISpellingSessionRepository _sessions;
    private readonly IPageRepository _pages;
    private readonly ILanguageService _language;
    private readonly IShareService _share;
    private readonly IBlobStorageService _blobs;
    private readonly IHandwritingAssessor? _assessor;
    private readonly IAudioService _audio;
    private readonly ISpellingReanalysisService _reanalysis;
    private readonly ILogger<SpellingSessionReportViewModel> _logger;
    /// <summary>
    /// Shared by every instance of this view model, so opening many reports reuses one client
    /// instead of creating a new one per page.
    /// </summary>
    private static readonly HttpClient _http = new();
    private CancellationTokenSource? _audioPlaybackCts;
    private bool _audioReleased;
    private readonly TapToHearSpeaker _tapToHear;
    [ObservableProperty] private ReaderCommentsSession? comments;
    private readonly IReaderCommentRepository? _comments;
    private readonly IReaderAccessGrantRepository? _grants;
    private readonly IUserRepository? _users;
    private readonly IAuthService? _auth;
    private readonly IActivityReassignService? _reassign;
    [ObservableProperty] private bool canReassign;

    /// <summary>Raised after a successful reassignment so the host page can refresh
    /// the cross-section aggregates (e.g. Highlight Challenges totals) without a
    /// full reload. Mirrors <see cref="Deleted"/>.</summary>
    public event EventHandler? Reassigned;

    private SpellingSessionReportRequest? _request;
    private IReadOnlyList<SpellingSubmission>? _submissions;

    /// <summary>
    /// Computed, so it changes only through the notification raised in OnIsSharingChanged. A
    /// request with an empty submission list cannot be shared.
    /// </summary>
    public bool CanShare => _request is not null && _submissions is { Count: > 0 } && !IsSharing;
    public bool SheetCameraSupported => _imageCapture.IsSupported;
    public bool SheetWebcamSupported => _webcam.IsSupported;
    public bool SheetImportSupported => _filePicker is not NoOpFilePickerService;
    [ObservableProperty] private bool _isAddingSheetPhoto;
    [ObservableProperty] private bool _canAddSheetPhoto;
    private bool _sheetPhotoJustAdded;
    public bool SheetPhotoJustAdded
    {
        get => _sheetPhotoJustAdded;
        set
        {
            SetProperty(ref _sheetPhotoJustAdded, value);
        }
    }
    private void RefreshCanAddSheetPhoto()
    {
        // A null request counts as not editable. Any of the camera, a webcam or file import can
        // add the photo, as AddSheetPhotoAsync tries them in turn.
        var ready = _request?.CanEdit == true
                    && (SheetCameraSupported || SheetWebcamSupported || SheetImportSupported)
                    && !IsAddingSheetPhoto
                    && !IsLoading
                    && !IsDeleting;
        CanAddSheetPhoto = ready;
    }

    /// <summary>
    /// Anonymous telemetry for a manual sheet-photo capture attempt — camera /
    /// webcam / gallery, success or failure. Deliberately carries only the source,
    /// the platform and the exception TYPE: never the file name, the image bytes,
    /// the session id or the reader id.
    /// </summary>
    private void TrackPhotoCapture(string source, string outcome, Exception? ex = null)
    {
        var dims = new ReportPhotoCaptureTelemetryDimensions(source, outcome);
        // Only the Failed outcome carries a failure classification. Any other outcome string is
        // tracked as Succeeded.
        if (outcome == ReportPhotoCaptureTelemetry.Failed)
        {
            // With no exception to classify, the failure is recorded as Unknown.
            var failure = ex is null ? ReportPhotoCaptureFailure.Unknown : ReportPhotoCaptureFailure.Classify(ex);
            _telemetry.Track(this, ReportPhotoCaptureTelemetry.Failed, dims, ReportPhotoCaptureTelemetry.AsProperties(failure));
        }
        else
        {
            _telemetry.Track(this, ReportPhotoCaptureTelemetry.Succeeded, dims);
        }
    }

    public SpellingSessionReportViewModel(
        ISpellingSessionRepository sessions,
        IPageRepository pages,
        ILogger<SpellingSessionReportViewModel> logger,
        ILanguageService? language = null,
        IShareService? share = null,
        IBlobStorageService? blobs = null,
        IHandwritingAssessor? assessor = null,
        IAudioService? audio = null,
        ISpellingReanalysisService? reanalysis = null,
        IReaderCommentRepository? comments = null,
        IReaderAccessGrantRepository? grants = null,
        IUserRepository? users = null,
        IAuthService? auth = null,
        IImageCaptureService? imageCapture = null,
        IWebcamCaptureService? webcam = null,
        IFilePickerService? filePicker = null,
        IActivityReassignService? reassign = null,
        Velbelor.Telemetry.IVelbelorTelemetry? telemetry = null,
        ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null)
    {
        _sessions = sessions;
        _pages = pages;
        _logger = logger;
        // Optional services fall back to no-op or default implementations so later members can
        // call them without null checks. The comment, grant, user, auth and reassign services stay
        // null when they aren't supplied.
        _language = language ?? new LocalLanguageService();
        _share = share ?? new NoOpShareService();
        _blobs = blobs;
        _assessor = assessor;
        _audio = audio ?? new NoOpAudioService();
        _reanalysis = reanalysis ?? new NoOpSpellingReanalysisService();
        _comments = comments;
        _grants = grants;
        _users = users;
        _auth = auth;
        _imageCapture = imageCapture ?? new NoOpImageCaptureService();
        _webcam = webcam ?? new NoOpWebcamCaptureService();
        _filePicker = filePicker ?? new NoOpFilePickerService();
        _reassign = reassign;
        _telemetry = telemetry ?? Velbelor.Telemetry.NullVelbelorTelemetry.Instance;
        // Tap-to-hear always gets a speaker. With no speech service given, a null service stands
        // in.
        _tapToHear = new TapToHearSpeaker(tts ?? new NoOpTextToSpeechService(), readAloud ?? new NoOpReadAloudSettings());
        // The comments session is built on load, once the session's reader is known.
        // HasSheetPhotos and CanAddSheetPhoto are kept in step with every add, remove and clear.
        // The collection belongs to this instance, so the handler lives and dies with it.
        SheetPhotos.CollectionChanged += (_, _) =>
        {
            HasSheetPhotos = SheetPhotos.Count > 0;
            RefreshCanAddSheetPhoto();
        };
        // HasMarkingHistory is nullable and starts as null. Setting it to false here gives views a
        // definite value before any load.
        HasMarkingHistory = false;
        CanUndoReanalysis = false;
    }

    public ObservableCollection<SheetPhoto> SheetPhotos => _sheetPhotoItems;
    public ObservableCollection<SpellingDetailWordCard> WordCards => _wordCards;

    // ---- Child PDF share --------------------------------------------------

    /// <summary>Suggested title for the shared PDF.</summary>
    public string PdfReportTitle =>
        "Spelling";

    /// <summary>
    /// Where the submitted handwriting photos came from. Read from the request
    /// snapshot so the PDF footer reflects the session, not the current device.
    /// </summary>
    public AlmeBex.Services.PhotoOrigin PhotoOrigin => _request?.PhotoOrigin ?? AlmeBex.Services.PhotoOrigin.Unknown;

    /// <summary>
    /// The session's words, rendered the same way the footer and the comment
    /// context show them, for the PDF's at-a-glance block. Built from the
    /// session's submissions in their saved order, not alphabetical. Empty when
    /// there is no request, so the PDF omits the block.
    /// </summary>
    public string ReportContextWords =>
        _request is null
            ? ""
            : string.Join(", ", (_submissions ?? []).Select(w => w.WordText));

    // ---- Tap-to-hear text-to-speech ---------------------------------------

    /// <summary>
    /// Whether the Tap-to-hear glyph is shown. Independent of Read-Aloud being enabled - it is
    /// switched on / off in Settings, and declared UNSUPPORTED entirely on iOS and Mac Catalyst
    /// (no glyph there, whatever the toggle says).
    /// </summary>
    public bool CanTapToHear => _tapToHear.IsAvailable;

    /// <summary>
    /// Cancels any in-flight speech when the report page goes away - see
    /// <c>StudioPageAudio.StopSpeakingPage</c>.
    /// </summary>
    public void StopSpeaking() => _tapToHear.Stop();

    [ObservableProperty] private bool _isSharing;

    /// <summary>
    /// CanShare and HasSheetPhotos are re-announced because views may hide or disable share and
    /// photo controls while a share is running.
    /// </summary>
    partial void OnIsSharingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShare));
        OnPropertyChanged(nameof(HasSheetPhotos));
        RefreshCanAddSheetPhoto();
    }

    // ---- Header refresh helpers ------------------------------------------

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty]
    private string _headerTitle = "";

    [ObservableProperty]
    private string _subtitleText = "";

    [ObservableProperty]
    private string _overallEmoji = "";

    [ObservableProperty]
    private string _overallMarkText = "";

    [ObservableProperty]
    private string _headlineText = "";

    [ObservableProperty]
    private bool _hasHeadline;

    [ObservableProperty]
    private string _provenanceText = "";

    [ObservableProperty]
    private bool _hasProvenance;

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private string _emptyText = "";

    private void ShowHeadline(SpellingSessionReportRequest request)
    {
        var outcomes = (_submissions ?? [])
            .Select(w => new SpellingWordOutcome(w.IsCorrect, w.CorrectnessMark, w.ParentOverrideMark))
            .ToList();
        var overall = SpellingMarkFormat.OverallMark(outcomes) ?? request.OverallMark;
        // No overall mark gives an empty text rather than a zero percent.
        OverallMarkText = overall is { } mark ? SpellingMarkFormat.MarkAsPercent(mark) : "";
        OverallEmoji = overall switch { >= StarThreshold => "🌟", >= SmileThreshold => "🙂", null => "", _ => "💪" };

        // Provenance is set before the branches, and each notice branch below blanks it again,
        // because a notice takes over the footer slot.
        SetProvenance(request.AnalysedAt, request.AnalysisAppVersion);

        // Cleared first so a headline from an earlier call can't outlive a branch that sets none.
        HasHeadline = false;
        HeadlineText = "";

        // A retired session shows only the read-only notice; every later check is skipped.
        if (request.IsRetired)
        {
            SubtitleText = _language.SpellingFlow.RetiredReadonlyNotice;
            HeadlineText = _language.SpellingFlow.RetiredReadonlyNotice;
            ProvenanceText = "";
            HasHeadline = true;
            HasProvenance = false;
            return;
        }

        var isSheetReview = request.IsSheetReview;
        var latest = (IReadOnlyList<SpellingSubmission>?)_submissions;
        // Words come from the first word of each latest submission, with nulls dropped. The
        // request's own words are used only when no submissions are loaded. An empty but non-null
        // submission list gives no words, so none of the review checks below can fire.
        var words = latest?.Select(s => s.Words.FirstOrDefault()).Where(w => w is not null).Cast<SpellingWord>()
                    ?? request.Words;

        // Checked before the reassess prompt, so a sheet-review word that needs review and has no
        // meaning note wins over an unfinished area review.
        if (isSheetReview && words.Any(w => w.NeedsReview && string.IsNullOrWhiteSpace(w.ReaderReviewMeaningNote)))
        {
            SubtitleText = _language.SpellingFlow.ReportYourMeaningPrompt;
            HeadlineText = _language.SpellingFlow.ReportYourMeaningPrompt;
            ProvenanceText = "";
            HasHeadline = true;
            HasProvenance = false;
            return;
        }

        if (request.IsReassessable && words.Any(w => w.NeedsReview && !w.AreaReviewCompleted))
        {
            SubtitleText = _language.SpellingFlow.ReportYourMeaningReassessPrompt;
            HeadlineText = _language.SpellingFlow.ReportYourMeaningReassessPrompt;
            ProvenanceText = "";
            HasHeadline = true;
            HasProvenance = false;
            return;
        }

        if (words.Any(w => w.NeedsReview))
        {
            SubtitleText = _language.SpellingFlow.ReportNeedsReview;
            HeadlineText = _language.SpellingFlow.ReportNeedsReview;
            ProvenanceText = "";
            HasHeadline = true;
            HasProvenance = false;
            return;
        }

        // When the capped headline comes back null, control falls through to the ordinary headline
        // rather than returning.
        if (request.IsReassessCapped)
        {
            var cappedText = BuildCappedHeadline(words, _language.SpellingFlow);
            if (cappedText is not null)
            {
                SubtitleText = cappedText;
                HeadlineText = cappedText;
                ProvenanceText = "";
                HasHeadline = true;
                HasProvenance = false;
                return;
            }
        }

        var headline = SpellingMarkFormat.HeadlineComment(outcomes);
        SubtitleText = headline ?? "";
        HeadlineText = headline ?? "";
        HasHeadline = headline is not null;

        // These notifications and recomputes run only when none of the earlier branches returned,
        // so a retired, review-pending or capped report leaves CanDelete, CanReanalyse and
        // CanUndoReanalysis as they were.
        OnPropertyChanged(nameof(ReportContextWords));
        OnPropertyChanged(nameof(IsReviewer));
        RecomputeCanDelete(request);
        RecomputeCanReanalyse();
        RecomputeCanUndoReanalysis();
    }

    /// <summary>
    /// The headline of a session that may not be checked again: the final-mark notice, or null
    /// when it has no words to speak of.
    /// </summary>
    private static string? BuildCappedHeadline(IEnumerable<SpellingWord> words, SpellingFlowText flow) =>
        words.Any() ? flow.ReassessCappedHeadline : null;

    private void SetProvenance(DateTimeOffset? analysedAt, string? appVersion)
    {
        // A null footer becomes an empty string, so HasProvenance is false both for no footer and
        // for a blank one.
        ProvenanceText = ProvenanceFooter(analysedAt, appVersion) ?? "";
        HasProvenance = !string.IsNullOrWhiteSpace(ProvenanceText);
    }

    // ---- Sheet photos ----------------------------------------------------

    private readonly ObservableCollection<SheetPhoto> _sheetPhotoItems = new();
    [ObservableProperty] private bool _hasSheetPhotos;

    private readonly ObservableCollection<SpellingDetailWordCard> _wordCards = new();

    private bool _revertingSheet;

    // ---- Audio management -------------------------------------------------

    /// <summary>Stop and release the report's word recording, if any.</summary>
    public void ReleaseAudio()
    {
        // Only the first call does any work; nothing shown here clears the flag, so later calls
        // are no-ops.
        if (_audioReleased) return;
        _audioReleased = true;
        StopWordAudio();
        ClearAudioCache();
    }

    private void StopWordAudio()
    {
        // Cancel before Dispose so pending playback sees the cancellation. Nulling the field makes
        // a repeated stop skip both steps.
        _audioPlaybackCts?.Cancel();
        _audioPlaybackCts?.Dispose();
        _audioPlaybackCts = null;

        // A failing stop must not keep ClearAudioCache from running when this is reached from
        // ReleaseAudio.
        try
        {
            _audio.StopPlayback();
        }
        catch
        {
            // Best-effort.
        }
    }

    private void ClearAudioCache()
    {
        foreach (var card in _wordCards)
        {
            card.HasAudio = false;
        }
    }

    /// <summary>Records a PDF-render failure from the page's capture pass (so it's logged here).</summary>
    public void ReportPdfRenderFailedForShare(Exception ex)
    {
        // SessionId is logged as null when the failure comes before any request is loaded.
        _logger.LogWarning(
            ex,
            "PDF capture/render failed preparing {Session} for share",
            _request?.SessionId);
    }

    // ---- Deletion --------------------------------------------------------

    public event EventHandler? Deleted;

    [ObservableProperty] private bool canDelete;
    [ObservableProperty] private bool isDeleting;

    /// <summary>
    /// Body of the "delete this report?" confirmation. Pluralised so a
    /// multi-reader team (4 reports across 3 children) doesn't read
    /// as if only one row will be deleted. Always names the same
    /// surface regardless of count — the question is "is this the set
    /// I mean to remove", not "is this the row I'm looking at".
    /// </summary>
    public string DeleteConfirmBody =>
        IsDeleting
            ? ""
            : SpellingMarkFormat.DeleteScopeQuestion(_request?.OtherReadersCount ?? 0);

    private void RecomputeCanDelete(SpellingSessionReportRequest request)
    {
        // A family's manager or admin may delete any report; anyone else only the
        // reports of their own sessions.
        CanDelete = _auth?.CurrentRole is UserRole.Manager or UserRole.Admin
                    || (request.ReaderId is { } reader && reader == _auth?.CurrentUserId);
    }

    // ---- Re-analysis -----------------------------------------------------

    [ObservableProperty] private bool _isReanalysing;
    [ObservableProperty] private string? _reanalyseStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUndoReanalysis))]
    private bool? _hasMarkingHistory;

    /// <summary>
    /// Whether the Undo Reanalysis toolbar action is currently offered.
    /// Re-notified whenever <see cref="HasMarkingHistory"/> changes.
    /// </summary>
    public bool CanUndoReanalysis { get; private set; }

    /// <summary>
    /// Whether the view should offer the Re-analyse control, the mirror image of
    /// <see cref="CanUndoReanalysis"/>. Read-side gating only: the re-analyse
    /// action keeps running its own guards, so a view that fails to re-evaluate
    /// this loses discoverability, nothing else.
    /// </summary>
    public bool CanReanalyse { get; private set; }

    /// <summary>
    /// Whether the current reader is a teacher on the session's team (a teacher
    /// link for that reader's account). When true, awarding a mark on any review
    /// card auto-approves the set; when false (a parent), the awarded mark is
    /// saved as unapproved and surfaces in the report's approval drill-in.
    /// </summary>
    public bool IsReviewer => _auth?.CurrentRole is UserRole.Manager or UserRole.Admin;

    /// <summary>
    /// Recompute the headline and related state from the current request,
    /// e.g. after a re-analysis has replaced the marks.
    /// </summary>
    private void ShowRecomputedHeadline()
    {
        // With no loaded request, the headline and the state derived from it are left untouched.
        if (_request is null) return;
        ShowHeadline(_request);
    }
}
