using Microsoft.Extensions.Logging;

using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Reading;

public sealed partial class WholeBookReadingSaver
{
    /// <summary>The capture kind the per-page sessions of one whole-book take share.</summary>
    private const string CaptureKind = "whole-book";

    /// <summary>Optional; without a signed-in reader nothing is saved.</summary>
    private readonly IAuthService? _auth;

    /// <summary>Optional; names each saved page by its number (0 without it).</summary>
    private readonly IPageRepository? _pages;

    /// <summary>
    /// Saves the book's newest whole-book take (the page takes noted in <see cref="RecordingStore"/>,
    /// one per page the take reached, all sharing its recording) as one reading session per page,
    /// tied together by one capture id. Each page's session starts at the moment its take was noted,
    /// so a page already saved from this take is not saved twice. The page takes keep no
    /// timings, so no page's audio can be cut out of the recording: the sessions carry no audio.
    /// </summary>
    public async Task<WholeBookSaveResult> SaveAsync(Guid bookId, CancellationToken ct = default)
    {
        var takes = (RecordingStore.LoadAll() ?? [])
            .Where(r => r.BookId == bookId && r.RecordingRole == PracticeRecordingRole.WholeBook)
            .ToList();
        var newest = takes.OrderBy(r => r.SavedAt).LastOrDefault();
        if (newest is null || _auth?.CurrentUser?.Id is not Guid userId)
            return new WholeBookSaveResult(WholeBookAlignmentStatus.NothingRead, WholeBookAudioAvailability.Unavailable, []);

        var pages = takes.Where(r => r.AudioPath == newest.AudioPath).ToList();
        var hasWav = newest.AudioPath.Length > 0 && File.Exists(newest.AudioPath);
        var audioStatus = hasWav ? PageAudioStatus.MissingSlice : PageAudioStatus.MissingWav;
        var existing = await _sessions.GetForUserAndBookAsync(userId, bookId, ct);
        var captureId = existing.FirstOrDefault(s => s.CaptureKind == CaptureKind && pages.Any(p => SameMoment(s.StartedAt, p.SavedAt)))?.CaptureId
            ?? Guid.NewGuid();
        var pageNumbers = _pages is null ? new Dictionary<Guid, int>() : (await _pages.GetForBookAsync(bookId, ct)).ToDictionary(p => p.Id, p => p.PageNumber);

        var outcomes = new List<PageSaveOutcome>();
        foreach (var take in pages)
        {
            var pageNumber = pageNumbers.TryGetValue(take.PageId, out var number) ? number : 0;
            var saved = existing.FirstOrDefault(s => s.CaptureKind == CaptureKind && SameMoment(s.StartedAt, take.SavedAt));
            if (saved is not null)
            {
                outcomes.Add(new PageSaveOutcome(pageNumber, PageSaveStatus.Saved, saved.Id, audioStatus, take.ScorePct));
                continue;
            }
            try
            {
                var sessionId = await _sessions.StartAsync(userId, bookId, SessionMode.PostHoc, Environment.MachineName, null,
                    captureId, CaptureKind, startedAt: take.SavedAt, ct: ct);
                // The page take notes only how many units were read right of those expected.
                await _sessions.CompleteAsync(sessionId, new Analysis
                {
                    SessionId = sessionId,
                    OverallScorePct = take.ScorePct,
                    WordsExpected = take.Expected,
                    WordsCorrect = take.Correct,
                    WordsMissed = Math.Max(take.Expected - take.Correct, 0),
                    GeneratedAt = DateTimeOffset.UtcNow,
                    ReferenceScope = "page",
                }, ct);
                outcomes.Add(new PageSaveOutcome(pageNumber, PageSaveStatus.Saved, sessionId, audioStatus, take.ScorePct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Saving page {Page} of the whole-book reading failed", pageNumber);
                outcomes.Add(new PageSaveOutcome(pageNumber, PageSaveStatus.Failed, null, audioStatus, take.ScorePct, ex.Message));
            }
        }

        return new WholeBookSaveResult(WholeBookAlignmentStatus.Aligned,
            hasWav ? WholeBookAudioAvailability.Available : WholeBookAudioAvailability.Unavailable,
            outcomes.OrderBy(o => o.PageNumber).ToList())
        {
            CaptureId = captureId,
            SessionsStartedAt = pages.Min(p => p.SavedAt),
        };
    }

    /// <summary>The database keeps times to the microsecond; a tick-exact comparison would miss.</summary>
    private static bool SameMoment(DateTimeOffset a, DateTimeOffset b) => Math.Abs((a - b).TotalMilliseconds) < 1;
}
