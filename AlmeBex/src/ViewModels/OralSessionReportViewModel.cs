using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Oral;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Shows one oral session as a readable report (what was read, the per-turn
/// and overall feedback, the analysed areas) and, for the signed-in parent,
/// offers Correct · Remove · Reassign. Driven by an <see cref="OralSessionReportRequest"/>;
/// the feedback arrives asynchronously and appears when ready. "Gone" fires after a
/// change so the list behind can refresh.
/// </summary>
public partial class OralSessionReportViewModel : ObservableObject
{
    private readonly IOralSessionRepository _oral;
    private readonly ILogger<OralSessionReportViewModel> _logger;
    private readonly IAuthService _auth;
    private readonly IOralFeedbackService _feedback;
    private readonly IActivityReassignService _reassign;
    private readonly IUserRepository _users;
    private readonly IPageRepository _pages;
    private readonly IImageCache _images;
    private readonly IAudioService _audio;
    private readonly IBlobStorageService _blobs;
    private readonly ILanguageService _language;
    private readonly ISessionRepository _sessions;
    private OralSessionReportRequest _request;
    private OralSession? _session;
    private IReadOnlyList<OralTurn>? _turns;
    /// <summary>
    /// Null means no page line is added to the facts.
    /// </summary>
    private string? _pageText = null;

    /// <summary>
    /// The instance never changes, only its contents, so binding to Turns needs no property-change
    /// notice.
    /// </summary>
    private readonly ObservableCollection<OralTurnVm> _turnsList = [];
    public ObservableCollection<OralTurnVm> Turns => _turnsList;

    private readonly ObservableCollection<OralAreaVm> _areasList = [];
    public ObservableCollection<OralAreaVm> Areas => _areasList;

    /// <summary>
    /// Whitespace-only text counts as no score, matching the other Has* flags.
    /// </summary>
    public bool HasReadingScore => !string.IsNullOrWhiteSpace(ReadingScoreText);

    public bool HasVideo => !string.IsNullOrWhiteSpace(VideoText);

    /// <summary>
    /// The plain facts list, in reading order, built as each part resolves.
    /// </summary>
    public ObservableCollection<string> Facts { get; } = [];

    /// <summary>True when the analysis or feedback errored — show a muted notice.</summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasPicture => !string.IsNullOrWhiteSpace(PictureUri);

    public bool HasBook => !string.IsNullOrWhiteSpace(BookTitle);

    [ObservableProperty] private bool canCorrect;
    [ObservableProperty] private bool canDelete;
    [ObservableProperty] private bool canReassign;
    [ObservableProperty] private bool canAnalyse;

    [ObservableProperty] private bool isTeacherView;
    /// <summary>
    /// True when a session has no per-turn feedback at all (an old one-pill session,
    /// pre per-turn), so its facts stand alone.
    /// </summary>
    [ObservableProperty] private bool hasNoFeedback;

    /// <summary>True when the signed-in user is the kid's parent (so stuff is editable).</summary>
    private bool IsParent => _auth.CurrentUser is not null
        && _auth.CurrentUser.Role == UserRole.Admin
        && _request.ReaderId != _auth.CurrentUser.Id;

    [ObservableProperty] private bool isLoading = false;
    [ObservableProperty] private string? conversationCopyText;
    [ObservableProperty] private bool isAnalysing;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? readerName;
    [ObservableProperty] private string? bookTitle;
    [ObservableProperty] private string? whenText;
    [ObservableProperty] private string? rungText;
    [ObservableProperty] private string? pictureUri;
    [ObservableProperty] private string? readingScoreText;
    [ObservableProperty] private string? readingHeading;
    [ObservableProperty] private bool showDescriptors;
    [ObservableProperty] private string? videoText;

    public OralSessionReportViewModel(
        IOralSessionRepository oral,
        ILogger<OralSessionReportViewModel> logger,
        IAuthService? auth = null,
        IOralFeedbackService? feedback = null,
        IActivityReassignService? reassign = null,
        IUserRepository? users = null,
        IPageRepository? pages = null,
        IImageCache? images = null,
        IAudioService? audio = null,
        IBlobStorageService? blobs = null,
        ILanguageService? language = null,
        ISessionRepository? sessions = null)
    {
        _oral = oral;
        _logger = logger;
        // Each missing dependency falls back to a default, so every field is non-null after
        // construction.
        _auth = auth ?? NullObject<IAuthService>.Instance;
        _feedback = feedback ?? OralServices.Feedback;
        _reassign = reassign ?? ReassignServices.Reassign;
        _users = users ?? CloudServices.Users;
        _pages = pages ?? PageServices.Pages;
        _images = images ?? ImageCacheServices.Cache;
        _audio = audio ?? new NoOpAudioService();
        _blobs = blobs ?? CloudServices.Blobs;
        _language = language ?? LanguageServiceFactory.CreateForCurrentPlatform();
        _sessions = sessions ?? CloudServices.Sessions;
        // A request always exists, so IsParent can read _request.ReaderId without checking
        // _request for null.
        _request = new OralSessionReportRequest(Guid.Empty, Guid.Empty, "", "");
    }

    /// <summary>Raised after a delete or reassign so the channel refreshes.</summary>
    public event EventHandler? Gone;

    /// <summary>
    /// Reads the request's session and its turns from the repository and fills the report: the
    /// header, the facts list and the conversation (each tutor reply with the answer before it).
    /// </summary>
    public async Task LoadAsync(OralSessionReportRequest request)
    {
        _request = request;
        ReaderName = request.ReaderName;
        BookTitle = request.BookTitle;
        ErrorMessage = null;
        IsLoading = true;
        try
        {
            var session = await _oral.GetAsync(request.SessionId)
                ?? throw new InvalidOperationException("This conversation is no longer saved.");
            var turns = await _oral.GetTurnsAsync(request.SessionId);
            _session = session;
            _turns = turns;

            WhenText = session.StartedAt.ToLocalTime().ToString("f");
            RungText = session.Rung.ToString();
            VideoText = session.IsVideo ? session.VideoTitleSnapshot : null;
            CanReassign = IsParent;
            CanDelete = IsParent;
            CanAnalyse = IsParent;
            CanCorrect = IsParent;

            // Turns are saved in pairs: the learner's answer at 2n, the tutor's reply at 2n + 1.
            Turns.Clear();
            foreach (var reply in turns.Where(t => t.IsJas))
            {
                var answer = turns.FirstOrDefault(t => !t.IsJas && t.TurnIndex == reply.TurnIndex - 1)?.Text ?? string.Empty;
                Turns.Add(new OralTurnVm(reply.TurnIndex / 2, answer, reply.Text));
            }
            ConversationCopyText = string.Join("\n", turns.Select(t => $"{(t.IsJas ? "Tutor" : "Learner")}: {t.Text}"));

            await RenderAreasAsync();
            RenderFacts(session);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading oral session {SessionId} failed", request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>The family's readers the session can be moved to.</summary>
    public async Task<IReadOnlyList<ReaderOption>> GetReaderOptionsAsync() =>
        (await ActivityReassignSupport.BuildOptionsAsync(_users)).Where(o => o.Id != _request.ReaderId).ToList();

    /// <summary>Moves the session to <paramref name="option"/>'s reader; false when that failed.</summary>
    public async Task<bool> CommitReassignAsync(ReaderOption option)
    {
        try
        {
            await _reassign.ReassignAsync(ActivityKind.Oral, _request.SessionId, option.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reassigning oral session {SessionId} failed", _request.SessionId);
            ErrorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>Asks the feedback service for the analysed areas, saves them with the session and shows them.</summary>
    public async Task AnalyseAsync()
    {
        if (_session is null || _turns is null) return;
        IsAnalysing = true;
        ErrorMessage = null;
        try
        {
            var result = await OralFeedbackRunner.GenerateAndCacheAsync(
                _session, _language.EffectiveTag, _pageText, _turns, _feedback, _oral, CancellationToken.None);
            if (!result.Available) ErrorMessage = "The analysis is not available right now.";
            await RenderAreasAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Analysing oral session {SessionId} failed", _request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsAnalysing = false;
        }
    }

    /// <summary>Deletes the session with its turns and feedback; the list behind refreshes.</summary>
    public async Task DeleteAsync()
    {
        try
        {
            await _oral.DeleteAsync(_request.SessionId);
            Gone?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Deleting oral session {SessionId} failed", _request.SessionId);
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Fills <see cref="Areas"/> from the saved feedback and the parent's corrections, one row an
    /// area; a correction is saved through <see cref="SetOverrideAsync"/> and the areas are read again.
    /// </summary>
    private async Task RenderAreasAsync()
    {
        var (items, overrides) = await _oral.GetFeedbackAsync(_request.SessionId);
        HasNoFeedback = items.Count == 0;
        Areas.Clear();
        foreach (var area in items.Select(i => i.Area).Concat(overrides.Select(o => o.Area)).Distinct().Order())
        {
            var item = items.FirstOrDefault(i => i.Area == area);
            var correction = overrides.FirstOrDefault(o => o.Area == area);
            var verdict = new OralAreaVerdict(area, item?.Band, item?.Evidence, correction?.Band, correction?.OverriddenByName,
                correction?.Band ?? item?.Band, correction is not null && correction.Band != item?.Band);
            Areas.Add(new OralAreaVm(verdict, CanCorrect, SetOverrideAsync, ShowDescriptors, _language.EffectiveTag));
        }
    }

    /// <summary>Saves (or, for the machine's reading, clears) the parent's correction of one area.</summary>
    private async Task SetOverrideAsync(OralFeedbackArea area, OralBand? band)
    {
        try
        {
            await _oral.SetOverrideAsync(_request.SessionId, area, band);
            await RenderAreasAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Correcting oral session {SessionId} failed", _request.SessionId);
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>Leaves the report; the list behind refreshes.</summary>
    [RelayCommand]
    private void Close() => Gone?.Invoke(this, EventArgs.Empty);

    private void RenderFacts(OralSession session)
    {
        // Cleared first so a second render replaces the list rather than appending to it.
        Facts.Clear();
        var lines = OralTurnDisplay.Facts(session, _language);

        foreach (var item in lines)
        {
            // Only the second value of each pair becomes a fact line; the first is dropped.
            Facts.Add(item.Item2);
        }

        // The check is against null, not whitespace, so an empty page text still adds a blank
        // line. Page text follows the computed facts and comes before the book title.
        if (_pageText != null)
        {
            Facts.Add(_pageText);
        }
        if (!string.IsNullOrWhiteSpace(BookTitle))
        {
            // The title is trimmed for the list, but HasBook is judged on the untrimmed value.
            Facts.Add(BookTitle.Trim());
        }
        // Only an assessment session with no per-turn feedback gets the pending notice. A null or
        // unrecognised type fails TryParse, so no notice is added; matching ignores case.
        if (HasNoFeedback && Enum.TryParse<OralPracticeSessionType>(session.StimulusKind, ignoreCase: true, out OralPracticeSessionType type) && type == OralPracticeSessionType.Assessment)
        {
            Facts.Add(Strings.L("AssessmentTbc", "Assessment feedback to follow."));
        }
    }

    /// <summary>
    /// HasError is derived from ErrorMessage, so it must be raised by hand or bindings to it never
    /// update. The same holds for the four handlers below.
    /// </summary>
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));

    partial void OnBookTitleChanged(string? value) => OnPropertyChanged(nameof(HasBook));

    partial void OnPictureUriChanged(string? value) => OnPropertyChanged(nameof(HasPicture));

    partial void OnReadingScoreTextChanged(string? value) => OnPropertyChanged(nameof(HasReadingScore));

    partial void OnVideoTextChanged(string? value) => OnPropertyChanged(nameof(HasVideo));
}
