using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;
using AlmeBex.Core.Text;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives the composition writing screen (D8) — the photographed-pages → transcribe →
/// confirm flow. Each stage is its own command so the screen can guide one step at a
/// time.
/// </summary>
public partial class CompositionWriteViewModel : ObservableObject
{
    private readonly ICompositionRepository _compositions;
    private readonly ICompositionTranscriber _transcriber;
    private readonly ICompositionAssessor _assessor;
    private readonly IBlobStorageService _blobs;
    private readonly ICompositionSheetPrinter _printer;
    private readonly IAuthService _auth;
    private readonly ILogger<CompositionWriteViewModel> _logger;
    /// <summary>
    /// The last seven services are optional; a null one switches its feature off (no picker means
    /// AddPages does nothing, no page repository means CanAddPages is false).
    /// </summary>
    private readonly IFilePickerService? _filePicker;
    private readonly IShareService? _share;
    private readonly IBookRepository? _books;
    private readonly IPageRepository? _pages;
    private readonly IImageCache? _imageCache;
    private readonly IReaderProfileRepository? _profiles;
    private readonly ISpellingBookRepository? _spellingBooks;
    private readonly AlmeBex.Services.Voice.TapToHearSpeaker _tapToHear;

    [ObservableProperty] private string _title = "Composition";
    [ObservableProperty] private string _brief = string.Empty;
    [ObservableProperty] private string _lengthLabel = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string? _notice;

    /// <summary>
    /// The composition being edited. Null until the page loads one.
    /// </summary>
    private CompositionAttempt? _attempt;
    /// <summary>
    /// Computed from Notice, so it is raised by hand in OnNoticeChanged rather than generated.
    /// </summary>
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>
    /// Photographed pages → extracted text, in picture order. In-process state.
    /// </summary>
    public ObservableCollection<PendingPage> Pages { get; } = new();

    /// <summary>
    /// Picture uploads already staged to the draft this session (I12) — cumulative;
    /// each "Add photos" appends.
    /// </summary>
    public ObservableCollection<string> PictureUris { get; } = new();

    /// <summary>
    /// True once at least one picture has been staged this session.
    /// </summary>
    [ObservableProperty] private bool _hasPictures;

    /// <summary>
    /// The transcribed composition, laid out as editable boxes (D11) — the shape is
    /// <see cref="CompositionPlan"/>'s.
    /// </summary>
    public ObservableCollection<PlanBox> PlanBoxes { get; } = new();

    /// <summary>
    /// The spare "extra ideas" tray every Chinese composition gets (one per book,
    /// grown by the coach) — context for the child, not part of the promptbook text.
    /// Empty for other languages. Observable: the drafting guide writes this screen's
    /// ViewModel directly (it lives while the user is here), so the collection is
    /// mutated in place.
    /// </summary>
    public ObservableCollection<TrayWord> TrayWords { get; } = new();

    /// <summary>
    /// The one-time ideas for sentence templates, fetched with the book's tray when
    /// the plan has the heading (D9). Observable for the same reason as
    /// <see cref="TrayWords"/>: the guide writes this ViewModel directly.
    /// </summary>
    public ObservableCollection<string> DescriptionHints { get; } = new();

    /// <summary>
    /// True once the tray has at least one word — the screen shows the sidebar then.
    /// </summary>
    [ObservableProperty] private bool _hasTray;

    /// <summary>
    /// True while the plan has editor edits the server hasn't been told about yet
    /// (each box write-through marks it, a save or confirm clears it).
    /// </summary>
    [ObservableProperty] private bool _planDirty;

    /// <summary>
    /// The plan the editable boxes were laid out from (D11).
    /// </summary>
    private CompositionPlan? _plan;

    // ===== Confirmed composition =====
    [ObservableProperty] private bool _hasTranscript;
    [ObservableProperty] private string _transcript = string.Empty;
    [ObservableProperty] private bool _orderUncertain;
    [ObservableProperty] private bool _isConfirmed;
    [ObservableProperty] private int _unitCount;
    [ObservableProperty] private string _unitCountLabel = string.Empty;

    // ===== Assessment =====
    /// <summary>The latest findings — every row, including ones the child dismissed.</summary>
    public ObservableCollection<FindingRow> Findings { get; } = new();
    /// <summary>The stored per-criterion feedback — count of criteria, drives the summary.</summary>
    public ObservableCollection<CriterionRow> Criteria { get; } = new();
    [ObservableProperty] private bool _hasFeedback;
    [ObservableProperty] private string? _feedbackSummary;
    [ObservableProperty] private bool _needsParentReview;
    [ObservableProperty] private bool _wrongCharactersNotChecked;
    [ObservableProperty] private string? _factsLabel;

    /// <summary>True when there are feedback rows and every visible finding has been dismissed.</summary>
    [ObservableProperty] private bool _hasNoFindings;
    /// <summary>True when there is at least one stored per-criterion feedback row.</summary>
    [ObservableProperty] private bool _hasCriteria;
    /// <summary>True once the composition is confirmed and there is feedback to action.</summary>
    [ObservableProperty] private bool _canDismissFindings;

    /// <summary>
    /// Everything from filePicker on may be omitted. tts and readAloud are not kept: they only
    /// build the tap-to-hear speaker, with a no-op settings object standing in when readAloud is
    /// null.
    /// </summary>
    public CompositionWriteViewModel(
        ICompositionRepository compositions,
        ICompositionTranscriber transcriber,
        ICompositionAssessor assessor,
        IBlobStorageService blobs,
        ICompositionSheetPrinter printer,
        IAuthService auth,
        ILogger<CompositionWriteViewModel> logger,
        IFilePickerService? filePicker = null,
        IShareService? share = null,
        IBookRepository? books = null,
        IPageRepository? pages = null,
        IImageCache? imageCache = null,
        IReaderProfileRepository? profiles = null,
        ISpellingBookRepository? spellingBooks = null,
        AlmeBex.Services.ITextToSpeechService? tts = null,
        AlmeBex.Services.IReadAloudSettings? readAloud = null)
    {
        _compositions = compositions;
        _transcriber = transcriber;
        _assessor = assessor;
        _blobs = blobs;
        _printer = printer;
        _auth = auth;
        _logger = logger;
        _filePicker = filePicker;
        _share = share;
        _books = books;
        _pages = pages;
        _imageCache = imageCache;
        _profiles = profiles;
        _spellingBooks = spellingBooks;
        // I3: the edit boxes' tap-to-hear speaker (silent no-op without a TTS hook,
        // or with the reading mode off).
        _tapToHear = new AlmeBex.Services.Voice.TapToHearSpeaker(
            tts, readAloud ?? new AlmeBex.Services.NoOpReadAloudSettings());
    }

    /// <summary>
    /// True when there is a current book text to listen to.
    /// </summary>
    public bool CanTapToHear => _tapToHear.IsAvailable;

    /// <summary>
    /// Stop tap-to-hear before leaving — the speaker outlives the page.
    /// </summary>
    public void StopSpeaking()
    {
        // The speaker lives past this page, so leaving without this call keeps it talking.
        _tapToHear.Stop();
    }

    /// <summary>
    /// A plan box's text changed — the plan now has edits the server hasn't seen.
    /// </summary>
    private void OnPlanEdited()
    {
        // Every box text change sets this, one keystroke at a time. Nothing here clears it.
        PlanDirty = true;
    }

    /// <summary>
    /// Not raised automatically when Pages changes; code that adds or removes pages must raise
    /// HasPages itself, as RemovePage does.
    /// </summary>
    public bool HasPages => Pages.Count > 0;

    /// <summary>
    /// True when the screen can hand pages out as printable cards (the print hook is wired).
    /// </summary>
    public bool CanDeliverSheet => _printer is not null;

    /// <summary>True once pages can be photographed.</summary>
    public bool CanAddPages => _pages is not null;

    [RelayCommand]
    private void RemovePage(PendingPage page)
    {
        // The pages left keep their Ordinal values; removing page 2 of 3 leaves pages 1 and 3.
        Pages.Remove(page);
        OnPropertyChanged(nameof(HasPages));
        RecountUnits();
    }

    private void Busy(string message)
    {
        IsBusy = true;
        BusyMessage = message;
        HasError = false;
        ErrorMessage = string.Empty;
    }

    private void Fail(string message)
    {
        IsBusy = false;
        HasError = true;
        ErrorMessage = message;
    }

    /// <summary>Opens an attempt: its brief, pages, transcript and the findings already stored for it.</summary>
    public async Task LoadAsync(Guid attemptId, CancellationToken ct = default)
    {
        Busy("Opening the composition…");
        try
        {
            _attempt = await _compositions.GetAsync(attemptId, ct);
            Title = _attempt.PromptTitle ?? Title;
            Brief = _attempt.PromptText ?? string.Empty;
            PictureUris.Clear();
            foreach (var path in _attempt.PageBlobPaths) PictureUris.Add(await DisplayUriAsync(path, ct));
            HasPictures = PictureUris.Count > 0;
            Transcript = _attempt.Transcript ?? string.Empty;
            HasTranscript = !string.IsNullOrWhiteSpace(Transcript);
            IsConfirmed = _attempt.IsTranscriptConfirmed;
            FeedbackSummary = _attempt.FeedbackSummary;
            NeedsParentReview = _attempt.NeedsParentReview;
            Findings.Clear();
            foreach (var finding in await _compositions.GetFindingsAsync(attemptId, ct))
                Findings.Add(new FindingRow(finding));
            HasFeedback = _attempt.HasFeedback;
            RefreshHasNoFindings();
            CanDismissFindings = IsConfirmed && HasFeedback;
            IsBusy = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not open the composition");
            Fail("Could not open this composition.");
        }
    }

    private void RecountUnits()
    {
        // Counts every non-whitespace character, so spaces and line breaks don't count: "我 爱\n书"
        // gives 3 and the label "3 characters".
        UnitCount = Transcript.Count(c => !char.IsWhiteSpace(c));
        UnitCountLabel = $"{UnitCount} characters";
    }

    partial void OnNoticeChanged(string? value)
    {
        // HasNotice has no generated notification of its own.
        OnPropertyChanged(nameof(HasNotice));
    }

    partial void OnTranscriptChanged(string value)
    {
        // Every transcript change recounts and re-evaluates Confirm, which needs non-whitespace
        // text.
        RecountUnits();
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Transcribe, Confirm and Assess all wait for the step in progress to finish.
        TranscribeCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
        AssessCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsConfirmedChanged(bool value)
    {
        // Confirming locks Transcribe (CanTranscribe needs !IsConfirmed) and lets Assess run.
        TranscribeCommand.NotifyCanExecuteChanged();
        AssessCommand.NotifyCanExecuteChanged();
    }
}
