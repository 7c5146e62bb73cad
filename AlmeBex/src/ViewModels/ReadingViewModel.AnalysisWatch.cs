using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Uno.Extensions;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Extensions;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Services;
using AlmeBex.Services.Reading;
using AlmeBex.Core.Transcription;

namespace AlmeBex.ViewModels;

public partial class ReadingViewModel : ObservableObject, IReadAloudTransport
{
    [RelayCommand]
    private void DismissUnfinishedRecording()
    {
        // This clears the store and hides the prompt but leaves the audio file on disk.
        _recordings.Clear(_unfinished);
        _unfinished = null;
        HasUnfinishedRecording = false;
    }

    [RelayCommand]
    private void DiscardUnfinishedRecording()
    {
        if (_unfinished != null)
        {
            try
            {
                // The file goes before the dismiss step, because dismissing nulls the only
                // reference to its path.
                File.Delete(_unfinished.AudioPath);
            }
            catch (Exception ex)
            {
                // A failed delete is logged, but the recording is still dismissed below.
                _logger.LogError(ex, "Failed discarding the unfinished recording.");
            }
        }
        DismissUnfinishedRecordingCommand.Execute(null);
    }

    /// <summary>
    /// A missing book or a single-page book offers no whole-book walk.
    /// </summary>
    public bool CanUseWholeBook =>
        SelectedBook is not null && Pages.Count > 1;

    /// <summary>The pages being walked (after the first), in order — the UI lists each with the Echo Read
    /// toggle and a Move Up/Down pair.</summary>
    public ObservableCollection<WholeBookPageRow> WholeBookPages { get; } = [];

    private void TrackWholeBookPageTurn(Page page)
    {
        if (!IsWholeBook || page == null)
            return;
        // Turning to an excluded page puts it back into the walk.
        var reordered = _wholeBookExcluded.Remove(page);
        // Page 0 is never tracked. Only a page before the current start becomes the extra start.
        if (Pages.IndexOf(page) is int pageIndex and > 0
            && (wholeBookStartPage == null || pageIndex < Pages.IndexOf(wholeBookStartPage)))
        {
            wholeBookExtraStartPage = page;
            reordered = true;
        }
        if (reordered)
            SyncWholeBookItems();
    }

    #region Background readiness

    /// <summary>Start watching background analyses — Play, the settings sheet, and menu each call it on open; reference-counted.</summary>
    public void AttachAnalysisWatch()
    {
        // Only the first attach subscribes, so the handler never runs twice per event; every
        // attach still refreshes.
        analysisWatchCount++;
        if (analysisWatchCount == 1)
        {
            BookBackgroundWork.AnalysesChanged += OnAnalysesChanged;
            _analyses.JobCompleted += OnAnalysisCompleted;
        }
        RefreshBackgroundAnalyses();
    }

    /// <summary>Stop watching — each close calls it; the last one out unhooks the event.</summary>
    public void DetachAnalysisWatch()
    {
        // An unmatched detach is ignored, so the count never goes below zero.
        if (analysisWatchCount == 0)
            return;
        analysisWatchCount--;
        if (analysisWatchCount == 0)
        {
            BookBackgroundWork.AnalysesChanged -= OnAnalysesChanged;
            _analyses.JobCompleted -= OnAnalysisCompleted;
        }
    }

    /// <summary>
    /// Re-derive the transcript/score savings from their source and context keys on a worker thread
    /// (full transcript scans — must not run on the UI thread), then compute the book's lists and
    /// status text and refresh the page markers. Serialised by a generation counter.
    /// </summary>
    private void RefreshBackgroundAnalyses()
    {
        // Each call takes a new generation, and every later check compares against it, so an
        // overlapping older pass stops instead of publishing.
        analysisRefreshGeneration++;
        var generation = analysisRefreshGeneration;
        var store = LibraryStore.Shared;
        // Any exception ends the pass silently, and the previously published maps stay as they
        // were.
        _ = Task.Run(async () =>
        {
            try
            {
                // Transcript English / need are cloud state — refresh them before working from the derived rows.
                if (!await EnsureTranscriptEnglishLoadedAsync())
                    return;
                // The cloud load awaited above can outlast a newer refresh, so a superseded pass
                // stops here before scanning recordings.
                if (generation != analysisRefreshGeneration)
                    return;
                // Any saved attempt is a coverage credit; only normal full-page practice grades overall score.
                var recordings = RecordingStore.Load(book => BookBackgroundWork.ShouldGradePracticeModes(book))?
                    .Where(recording => recording.RecordingRole == PracticeRecordingRole.BookPage)
                    .ToList();
                // A work in flight saves a file the loader didn't count when this pass loaded — so don't cache
                // a result that's missing it (see BookBackgroundWork.DeliverUnlessTooFree).
                if (BookBackgroundWork.DeliverUnlessTooFree(
                        generation, BookBackgroundWork.AnalysisRefreshGeneration,
                        recordings, BookBackgroundWork.RecordingsTooFreeToScan))
                    return;

                // Durable trail state, in one indexed pass over the store instead of one per page.
                var pageIds = recordings!.Select(recording => recording.PageId).ToList();
                var heardProgress = store.HeardProgressForPages(pageIds);
                var notHeardCounts = store.NotHeardAttemptCountsForPages(pageIds);
                if (BookBackgroundWork.DeliverUnlessTooFree(
                        generation, BookBackgroundWork.AnalysisRefreshGeneration,
                        recordings, BookBackgroundWork.RecordingsTooFreeToScan))
                    return;

                var trails = new Dictionary<Guid, PageTrail>();
                var sm2 = new Sm2Scheduler();
                // One instant and one scheduler for every page, so all review statuses are judged
                // at the same moment.
                var now = DateTimeOffset.UtcNow;
                foreach (var pageId in pageIds)
                {
                    var progress = heardProgress!.GetValueOrDefault(pageId, new HeardProgress());
                    var transcriptsCompleted = progress.HeardThroughIndex;
                    var totalCount = store.GetSentenceCount(pageId);
                    // Transcript practice = sentences actually heard: heard every one, or heard most through a "that's all" pass.
                    var transcriptFrac = (double)progress.HeardClearCount / Math.Max(1, totalCount);
                    var isCompleted = transcriptFrac >= PendingAttemptGathering.PageCompletionFraction;
                    // A zero-sentence page never counts as heard in full, even when its clear
                    // count is zero.
                    var heardEveryUnit = totalCount > 0 && progress.HeardClearCount >= totalCount;
                    const int englishGateCount = CoverageBadgeToolbox.RequiredEnglishEchoGateCount;
                    var englishCurrent = store.IsLatestEnglishSpeechSaveCurrent(pageId);
                    // With no gates required this is always true. Otherwise the latest English
                    // save must still be current as well as enough gates passed.
                    var englishGatesDone = englishGateCount == 0 || (englishCurrent && progress.EnglishGatesCompleted >= englishGateCount);
                    trails[pageId] = new PageTrail
                    {
                        HeardTranscriptMilestone = isCompleted,
                        HeardWholePage = isCompleted && heardEveryUnit,
                        EnglishGatesCompleted = progress.EnglishGatesCompleted.Clamp(0, englishGateCount),
                        EnglishGateCount = englishGateCount,
                        TryWholePageBadgeComplete = englishCurrent && (store.HasSavedWholeBookProgress(pageId) || (isCompleted && englishGatesDone)),
                        // A reading with no practice yet is "new".
                        ReviewStatus = ComputeReviewStatus(
                            store.GetLastConfirmedAtUtc(pageId),
                            transcriptsCompleted,
                            now,
                            isFavorite: false,
                            notHeardAttempts: notHeardCounts.GetValueOrDefault(pageId),
                            skipOverdueOkay: false,
                            sm2),
                    };
                }
                if (BookBackgroundWork.DeliverUnlessTooFree(
                        generation, BookBackgroundWork.AnalysisRefreshGeneration,
                        recordings, BookBackgroundWork.RecordingsTooFreeToScan))
                    return;

                // One BookPage recording per page id is assumed; a duplicate makes ToDictionary
                // throw, and the pass then ends without publishing.
                var recordingsByPage = recordings!.ToDictionary(recording => recording.PageId);
                var resultsByPage = recordings!.ToDictionary(
                    recording => recording.PageId,
                    recording => RecordingStore.LoadResult(recording.PageId));
                if (BookBackgroundWork.DeliverUnlessTooFree(
                        generation, BookBackgroundWork.AnalysisRefreshGeneration,
                        recordings, BookBackgroundWork.RecordingsTooFreeToScan))
                    return;

                _dispatcher.RunAsync(() =>
                {
                    // A newer refresh may have started while this pass was queued; only the latest
                    // generation may publish, so an older pass never overwrites newer maps.
                    if (generation != analysisRefreshGeneration)
                        return;
                    // All three maps are swapped together on the UI thread, so readers never see
                    // them from different passes.
                    PageTrailsById = trails;
                    RecordingsByPageId = recordingsByPage;
                    ResultsByPageId = resultsByPage;
                });
            }
            catch
            {
            }
        });
    }

    /// <summary>If the analysis pass settled a displayed play's pairing (a full earlier save found it), stop showing Prepare and run the pipeline for real.</summary>
    private void OnAnalysesChanged()
    {
        // Started through the dispatcher, so the generation is bumped on the UI thread, where the
        // publish step compares it.
        _dispatcher.RunAsync(RefreshBackgroundAnalyses);
        _ = _dispatcher.RunAsync(async () =>
        {
            if (!IsAnalysisOnlyPlay || !IsReading || _lastAudioPath == null)
                return;
            try
            {
                if (await ReadingAnalysisSavesClient.IsCurrentAsync(
                    CurrentPage!.Id, _lastAudioPath, ReferenceText,
                    BookBackgroundWork.ChosenScoreUnitChars, BookBackgroundWork.ChosenScoreSentenceChars))
                    RequestPlayScoreFilesReload();
            }
            catch
            {
            }
        });
    }

    /// <summary>One completed analysis run — score and transcript each land on arrival and cascade into the next pairing's run. Library pages re-read the current state; a page open in Study scores in Study instead.</summary>
    private void OnAnalysisCompleted(ReadingAnalysisJob job, bool saved)
    {
        // Whole-book, analysis-only, result-view and unsaved runs are left to their own flows.
        if (!saved || IsWholeBook || IsAnalysisOnlyPlay || IsPracticeResult || string.IsNullOrEmpty(job.AudioPath))
            return;
        // A pairing is only saved once; wait for the seed's imports before asking, or the service may quietly run the full pipeline.
        _ = _dispatcher.RunAsync(async () =>
        {
            if (CurrentPage == null || IsReading || await SaveReadinessCheck.AwaitSaveReadinessAsync(CurrentPage.Id))
                return;
            // SELECT-only validity check, off the UI thread.
            string? analysisFile = null;
            if (ReadingAudioPlayer.Validate(job.AudioPath))
            {
                try
                {
                    if (await ReadingAnalysisSavesClient.IsCurrentAsync(
                        CurrentPage!.Id, job.AudioPath, ReferenceText,
                        BookBackgroundWork.ChosenScoreUnitChars, BookBackgroundWork.ChosenScoreSentenceChars))
                        analysisFile = job.AudioPath;
                }
                catch
                {
                }
            }
            await _dispatcher.RunAsync(async () =>
            {
                // The awaits above let the page change or playback begin, so both conditions are
                // checked again before acting.
                if (CurrentPage == null || IsReading)
                    return;
                if (analysisFile != null)
                {
                    JsonDebug.Timing($"page-saves: read on analysis result ({CurrentPage!.Id})");
                    ClearSelection();
                    _ = PreseedFollowAlongSelectionHighlightAsync(CurrentPage.Id);
                    RequestPlayScoreFilesReload();
                    return;
                }
                // When no current saved analysis exists, the page is planned again from the input
                // already loaded.
                var (imageFile, plan) = PageListeningPlanner.ForPreviouslyLoadedInput(
                    CurrentPage!.Id, allowScoreWork: true,
                    loadedImageFile: _lastAudioPath, loadedCaptureHash: _lastSessionId);
                await LoadAndApplyPlanAsync(imageFile, plan);
            });
        });
    }

    #endregion
}
