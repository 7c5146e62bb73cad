/*
 * Loads one spelling session's report from a request: its submissions become word cards, and its
 * sheet photos are given signed URLs. Flags such as CanReanalyse and CanUndoReanalysis are
 * recomputed after each load or action. A re-check downloads the sheet photos, has them assessed
 * against the submitted words, writes the new verdicts and recomputes the session totals; an undo
 * restores the marking from before the last re-check. Sheet photos can be added; the session can
 * be deleted together with its photos or moved to another reader, and success raises Deleted or
 * Reassigned.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Spelling;
using AlmeBex.Telemetry;
using static AlmeBex.Core.Spelling.SpellingMarks;

namespace AlmeBex.ViewModels;

// Loading one session's report, and its actions: re-check the sheet, undo that, delete, move to another reader.
public sealed partial class SpellingSessionReportViewModel
{
    /// <summary>
    /// Example: a session analysed at 14:05 local time with app version "2" reads "Marked d MMM
    /// yyyy, 14:05 · app 2"; without an analysis date there is no footer.
    /// </summary>
    private static string? ProvenanceFooter(DateTimeOffset? analysedAt, string? appVersion) =>
        analysedAt is null ? null
            : $"Marked {analysedAt.Value.ToLocalTime():d MMM yyyy, HH:mm}" + (appVersion is null ? "" : $" · app {appVersion}");

    /// <summary>Loads the session's submissions and sheet photos and lays out the report.</summary>
    public async Task LoadAsync(SpellingSessionReportRequest request)
    {
        _request = request;
        IsLoading = true;
        ErrorMessage = null;
        HeaderTitle = request.LessonLabel ?? request.BookTitle ?? "Spelling";
        try
        {
            _submissions = await _sessions.GetSubmissionsAsync(request.SessionId);
            // A null path list counts as none; each sheet gets its signed URL in turn.
            var sheets = await _sessions.GetSheetPathsAsync(request.SessionId) ?? [];
            SheetPhotos.Clear();
            foreach (var path in sheets)
                SheetPhotos.Add(new SheetPhoto(await _sessions.GetSignedUrlAsync(path), path));
            BuildWordCards();
            IsEmpty = _submissions.Count == 0;
            EmptyText = IsEmpty ? "No words were marked in this session." : "";
            // An unknown history state counts as no history, which keeps undo off.
            HasMarkingHistory = await _sessions.HasMarkingHistoryAsync(request.SessionId) ?? false;
            CanReassign = _reassign?.CanReassign == true && _users is not null;
            // Comments appear only with a comment repository and a known reader; the panel reloads
            // itself whenever a comment changes.
            if (_comments is not null && request.ReaderId is { } readerId)
            {
                var session = new ReaderCommentsSession(_comments, readerId,
                    new AlmeBex.Core.Teaching.CommentAnchor(AlmeBex.Core.Teaching.CommentAnchorKind.Session, request.SessionId),
                    _auth is null ? null : CommentAuthorship.Of(_auth), _auth?.CurrentUserId, IsReviewer, logger: _logger);
                session.Mutated += async (_, _) => await LoadCommentsAsync(session, readerId, request.SessionId);
                Comments = session;
                // Comments load without being awaited, so the report shows before they arrive, and
                // their own errors are handled inside.
                _ = LoadCommentsAsync(session, readerId, request.SessionId);
            }
            ShowHeadline(request);
            RecomputeCanDelete(request);
            RecomputeCanReanalyse();
            RecomputeCanUndoReanalysis();
            OnPropertyChanged(nameof(CanShare));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Spelling report {SessionId} failed to load", request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs after failures too, so the add-photo button is refreshed either way.
            IsLoading = false;
            RefreshCanAddSheetPhoto();
        }
    }

    /// <summary>Hands the comments panel the reader's comments on this session.</summary>
    private async Task LoadCommentsAsync(ReaderCommentsSession session, Guid readerId, Guid sessionId)
    {
        try
        {
            var all = await _comments!.ListForReaderAsync(readerId);
            // Every comment of the reader is fetched, and only those on this session are kept.
            session.Apply(all.Where(c => c.SessionId == sessionId).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Comments on spelling session {SessionId} could not be loaded", sessionId);
        }
    }

    private void BuildWordCards()
    {
        WordCards.Clear();
        foreach (var s in _submissions ?? [])
        {
            var mark = SpellingMarkFormat.WordMark(new SpellingWordOutcome(s.IsCorrect, s.CorrectnessMark, s.ParentOverrideMark));
            WordCards.Add(new SpellingDetailWordCard
            {
                SubmissionId = s.Id,
                WordText = s.WordText,
                VerdictEmoji = s.IsCorrect switch { true => "✅", false => "❌", null => "❔" },
                StatusText = s.NeedsParentReview && s.ParentOverrideMark is null ? "Needs a check"
                    : s.IsCorrect switch { true => "Right", false => "Not quite", null => "Not read" },
                MarkText = mark is { } m ? SpellingMarkFormat.MarkAsPercent(m) : "",
                Notes = string.IsNullOrWhiteSpace(s.Transcription) ? null : $"Written: {s.Transcription}",
                HasNotes = !string.IsNullOrWhiteSpace(s.Transcription),
                ComponentFeedback = s.Feedback ?? s.ComponentFeedback,
                HasComponentFeedback = !string.IsNullOrWhiteSpace(s.Feedback ?? s.ComponentFeedback),
                Suggestion = s.Suggestions,
                HasSuggestion = !string.IsNullOrWhiteSpace(s.Suggestions),
                NeedsParentReview = s.NeedsParentReview,
                WasOverridden = s.ParentOverrideMark is not null,
                OverrideMark = s.ParentOverrideMark ?? mark ?? 0,
                CanReview = IsReviewer,
                SheetBlobPath = s.BlobPath,
            });
        }
    }

    private void RecomputeCanReanalyse()
    {
        // Re-checking needs a configured assessor, at least one sheet and one submission, and no
        // re-check or delete in progress.
        CanReanalyse = _request is not null && _assessor is { IsConfigured: true } && SheetPhotos.Count > 0
                       && _submissions is { Count: > 0 } && !IsReanalysing && !IsDeleting;
        OnPropertyChanged(nameof(CanReanalyse));
    }

    private void RecomputeCanUndoReanalysis()
    {
        CanUndoReanalysis = _request is not null && HasMarkingHistory == true && !IsReanalysing && !IsDeleting;
        OnPropertyChanged(nameof(CanUndoReanalysis));
    }

    partial void OnHasMarkingHistoryChanged(bool? value) => RecomputeCanUndoReanalysis();

    /// <summary>Has the sheet photos marked again and replaces the words' marks with the new verdicts.</summary>
    [RelayCommand]
    private async Task ReanalyseAsync()
    {
        if (_request is not { } request || _assessor is null || _submissions is not { Count: > 0 } submissions) return;
        IsReanalysing = true;
        ReanalyseStatus = "Checking the sheet again…";
        RecomputeCanReanalyse();
        try
        {
            var photos = new List<byte[]>();
            foreach (var sheet in SheetPhotos)
            {
                // Each sheet is downloaded fully into memory, in display order, before the
                // assessment starts.
                await using var stream = await _blobs.DownloadAsync(sheet.BlobPath);
                using var copy = new MemoryStream();
                await stream.CopyToAsync(copy);
                photos.Add(copy.ToArray());
            }
            // The submission ids serve as word ids, so each verdict maps back to its submission; a
            // verdict with an unknown id is skipped.
            var words = submissions.Select((s, i) => new SpellingWord { Id = s.Id, Ordinal = i, WordText = s.WordText }).ToList();
            var assessment = await _assessor.AssessAsync(request.Mode, request.Language, photos, words, null);
            foreach (var verdict in assessment.Words)
            {
                var s = submissions.FirstOrDefault(x => x.Id == verdict.WordId);
                if (s is null) continue;
                // The timing fields are passed back unchanged. A word needs a parent check unless
                // it was found and got a verdict.
                await _sessions.UpdateSubmissionReanalysisAsync(s.Id, verdict.IsCorrect, verdict.CorrectnessMark,
                    s.DurationMs, s.SpeechStartMs, s.SpeechEndMs, needsParentReview: verdict is not { Found: true, IsCorrect: not null },
                    feedback: verdict.Note, transcription: verdict.Transcription);
            }
            // Submissions are read again so the totals come from the stored marks, including any
            // parent overrides.
            _submissions = await _sessions.GetSubmissionsAsync(request.SessionId);
            var outcomes = _submissions.Select(s => new SpellingWordOutcome(s.IsCorrect, s.CorrectnessMark, s.ParentOverrideMark)).ToList();
            await _sessions.UpdateSessionTotalsAsync(request.SessionId, SpellingMarkFormat.OverallMark(outcomes),
                outcomes.Count(o => o.IsCorrect == true));
            // After a re-check, an unknown history state counts as having history, so undo stays
            // possible.
            HasMarkingHistory = await _sessions.HasMarkingHistoryAsync(request.SessionId) ?? true;
            BuildWordCards();
            ShowRecomputedHeadline();
            ReanalyseStatus = "Checked again.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Re-checking spelling session {SessionId} failed", request.SessionId);
            ReanalyseStatus = "The sheet could not be checked again.";
        }
        finally
        {
            IsReanalysing = false;
            RecomputeCanReanalyse();
            RecomputeCanUndoReanalysis();
        }
    }

    /// <summary>Adds a photo of the sheet (the camera, else a webcam, else picked images), which the next check reads too.</summary>
    [RelayCommand]
    private async Task AddSheetPhotoAsync()
    {
        if (_request is not { } request) return;
        IsAddingSheetPhoto = true;
        RefreshCanAddSheetPhoto();
        var source = "camera";
        try
        {
            IReadOnlyList<string> paths = [];
            // Sources are tried in order: the camera, then a supported webcam, then the image
            // picker; source records which one was used for telemetry.
            if (await _imageCapture.CaptureAsync() is { } shot) paths = [shot];
            else if (_webcam.IsSupported && await _webcam.CaptureAsync() is { } cam) (paths, source) = ([cam], "webcam");
            else if (SheetImportSupported) (paths, source) = (await _filePicker.PickImagesAsync() ?? [], "gallery");
            foreach (var path in paths)
            {
                // Each image is uploaded and listed at once, so photos already added stay visible
                // if a later upload fails.
                var blobPath = await _sessions.UploadSubmissionPhotoAsync(request.SessionId, await File.ReadAllBytesAsync(path));
                SheetPhotos.Add(new SheetPhoto(await _sessions.GetSignedUrlAsync(blobPath), blobPath));
            }
            // A cancelled pick returns here without saving paths or recording telemetry; the
            // finally block still resets the flags.
            if (paths.Count == 0) return;
            // The full list of sheet paths replaces the stored one.
            await _sessions.SetSheetPathsAsync(request.SessionId, SheetPhotos.Select(p => p.BlobPath).ToList());
            SheetPhotoJustAdded = true;
            TrackPhotoCapture(source, ReportPhotoCaptureTelemetry.Succeeded);
        }
        catch (Exception ex)
        {
            TrackPhotoCapture(source, ReportPhotoCaptureTelemetry.Failed, ex);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsAddingSheetPhoto = false;
            RefreshCanAddSheetPhoto();
            RecomputeCanReanalyse();
        }
    }

    /// <summary>Puts back the marking from before the last re-check.</summary>
    [RelayCommand]
    private async Task UndoReanalysisAsync()
    {
        if (_request is not { } request) return;
        // The flag blocks re-check and delete while the old marking is restored.
        IsReanalysing = true;
        try
        {
            await _sessions.RestorePreviousMarkingAsync(request.SessionId);
            _submissions = await _sessions.GetSubmissionsAsync(request.SessionId);
            HasMarkingHistory = await _sessions.HasMarkingHistoryAsync(request.SessionId) ?? false;
            BuildWordCards();
            ShowRecomputedHeadline();
            ReanalyseStatus = "The earlier marking is back.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Undoing the re-check of {SessionId} failed", request.SessionId);
            ReanalyseStatus = ex.Message;
        }
        finally
        {
            IsReanalysing = false;
            RecomputeCanUndoReanalysis();
        }
    }

    /// <summary>Deletes the session (its words go with it) and its sheet photos.</summary>
    public async Task<bool> DeleteAsync()
    {
        if (_request is not { } request || !CanDelete) return false;
        IsDeleting = true;
        try
        {
            // The paths are taken before the session is deleted; each photo deletion is tried on
            // its own, so one failure neither stops the rest nor fails the delete.
            var sheets = SheetPhotos.Select(p => p.BlobPath).ToList();
            await _sessions.DeleteSessionAsync(request.SessionId);
            if (_blobs is not null)
                foreach (var path in sheets)
                    try { await _blobs.DeleteAsync(path); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Deleting sheet {Path} failed", path); }
            Deleted?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Deleting spelling session {SessionId} failed", request.SessionId);
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            IsDeleting = false;
        }
    }

    /// <summary>The family's readers the session can be moved to.</summary>
    public async Task<IReadOnlyList<ReaderOption>> GetReaderOptionsAsync() =>
        _users is null ? [] : (await ActivityReassignSupport.BuildOptionsAsync(_users)).Where(o => o.Id != _request?.ReaderId).ToList();

    /// <summary>Moves the session to <paramref name="option"/>'s reader; false when that failed.</summary>
    public async Task<bool> CommitReassignAsync(ReaderOption option)
    {
        if (_request is not { } request || _reassign is null) return false;
        try
        {
            await _reassign.ReassignAsync(ActivityKind.Spelling, request.SessionId, option.Id);
            Reassigned?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reassigning spelling session {SessionId} failed", request.SessionId);
            ErrorMessage = ex.Message;
            return false;
        }
    }
}
