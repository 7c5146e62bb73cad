using Microsoft.Extensions.Logging;

using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Reminders;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Reading;

/// <summary>
/// The whole-book save log for this capture. <see cref="Pages"/> holds one outcome per saved or failed page.
/// </summary>
public sealed partial record WholeBookSaveResult(
    WholeBookAlignmentStatus AlignmentStatus,
    WholeBookAudioAvailability AudioAvailability,
    IReadOnlyList<PageSaveOutcome> Pages)
{
    public IReadOnlyList<WholeBookPageReadFact>? PageFacts { get; init; }

    public Guid? CaptureId { get; init; }

    public DateTimeOffset? SessionsStartedAt { get; init; }

    public int SavedCount => Pages.Count(p => p.Saved);

    public int FailedCount => Pages.Count(p => !p.Saved);

    public bool AnySaved => SavedCount > 0;

    /// <summary>
    /// False for an empty page list, so a capture with no pages never counts as all failed.
    /// </summary>
    public bool AllFailed => Pages.Count > 0 && SavedCount == 0;

    public IReadOnlyList<int> FailedPageNumbers =>
        Pages.Where(p => !p.Saved).Select(p => p.PageNumber).ToList();

    /// <summary>
    /// Failed pages are excluded here; they appear only in FailedPageNumbers.
    /// </summary>
    public IReadOnlyList<PageSaveOutcome> PagesMissingAudio =>
        Pages.Where(p => p.Saved && p.AudioStatus != PageAudioStatus.Saved).ToList();

    public IReadOnlyList<int> PageNumbersMissingAudio =>
        PagesMissingAudio.Select(p => p.PageNumber).ToList();

    /// <summary>
    /// Most common audio status among saved pages without saved audio; on a count tie the status
    /// with higher Priority wins. Null when every saved page has audio or nothing saved.
    /// </summary>
    public PageAudioStatus? NoAudioReason => Pages
        .Where(p => p.Saved && p.AudioStatus != PageAudioStatus.Saved)
        .GroupBy(p => p.AudioStatus)
        .OrderByDescending(g => g.Count())
        .ThenByDescending(g => Priority(g.Key))
        .Select(g => (PageAudioStatus?)g.Key)
        .FirstOrDefault();

    /// <summary>
    /// Only strictly partial coverage counts: 0 and 1 are excluded. Returns the first such saved
    /// page, or null.
    /// </summary>
    public PageSaveOutcome? PartiallyReadPage => Pages.FirstOrDefault(p => p.Saved && p.Coverage is > 0 and < 1);

    /// <summary>A missing recording outranks a missing slice of it.</summary>
    private static int Priority(PageAudioStatus status) => status switch
    {
        PageAudioStatus.MissingWav => 2,
        PageAudioStatus.MissingSlice => 1,
        _ => 0,
    };
}

/// <summary>
/// A reading fact for one page of a whole-book reading.
/// </summary>
public sealed record WholeBookPageReadFact(
    int PageNumber,
    bool WasRead,
    bool IsAnchor,
    double Coverage);

/// <summary>
/// Saves a whole-book reading page by page, clipping each page's audio out of one
/// recording and uploading it for that page's reading session.
/// </summary>
public sealed partial class WholeBookReadingSaver : IWholeBookReadingSaver
{
    private readonly ISessionRepository _sessions;
    private readonly IRecordingUploadPreparer _uploadPreparer;
    private readonly IWholeBookAudioSlicer _slicer;
    /// <summary>
    /// Optional; may be null when no activity service is supplied.
    /// </summary>
    private readonly IReadingActivityService? _activity;
    private readonly ILogger<WholeBookReadingSaver> _logger;

    public WholeBookReadingSaver(
        ISessionRepository sessions,
        IRecordingUploadPreparer uploadPreparer,
        IWholeBookAudioSlicer slicer,
        ILogger<WholeBookReadingSaver> logger,
        IReadingActivityService? activity = null,
        IAuthService? auth = null,
        IPageRepository? pages = null)
    {
        _auth = auth;
        _pages = pages;
        _sessions = sessions;
        _uploadPreparer = uploadPreparer;
        _slicer = slicer;
        _logger = logger;
        _activity = activity;
    }
}
