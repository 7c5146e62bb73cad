/*
 * Loads one reader's sessions of one book into report rows and keeps them current as readings are
 * reanalysed, undone, deleted, reassigned or exported. LoadAsync resolves the book and its pages,
 * picks the sessions to show, and builds each row through BuildRowAsync, which turns the stored
 * analysis JSON and mark overrides into a MarkReviewSession, cells and a score via ApplyScore.
 * Reanalysis goes through ReanalyseAgainstAsync: it stores the new analysis, pushes the old one
 * onto _analysisHistory for UndoReanalysisAsync, and swaps in a rebuilt row via ReplaceRowAsync.
 * _request, set by LoadAsync, is read by later reloads, row rebuilds and the summary, so those
 * need a load to have run first.
 */
using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Reading;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

/// <summary>Loading the report's rows and the actions on them.</summary>
public partial class ReadingReportViewModel
{
    /// <summary>
    /// The last request loaded. ToggleScope reloads it, and ReplaceRowAsync and UpdateSummary read
    /// it with a null-forgiving operator, so both expect LoadAsync to have run.
    /// </summary>
    private BookReportRequest? _request;

    /// <summary>The most mistakes a reading's narration names.</summary>
    private const int MaxNarratedMistakes = 12;

    /// <summary>The report's heading (the book title).</summary>
    public string Title => HeaderTitle;

    /// <summary>
    /// Title is computed from HeaderTitle, so anything bound to Title is told whenever HeaderTitle
    /// changes.
    /// </summary>
    partial void OnHeaderTitleChanged(string value) => OnPropertyChanged(nameof(Title));

    /// <summary>
    /// A non-empty error hides the status message; an empty error lets the status show.
    /// </summary>
    public string? StatusOrError => string.IsNullOrEmpty(ErrorMessage) ? StatusMessage : ErrorMessage;

    /// <summary>
    /// A row's session with no book maps to Guid.Empty, which LoadAsync treats as the bookless
    /// case. The session id is passed, so only that reading shows unless Whole book is on.
    /// </summary>
    public Task LoadAsync(BookReadingRow row) =>
        LoadAsync(new BookReportRequest(row.Session.UserId, row.Session.BookId ?? Guid.Empty, row.ReaderName,
            row.BookTitle, row.SessionId));

    /// <summary>
    /// Loads one reader's readings of one book, newest first: the single session the request
    /// names, or all of them with Whole book on.
    /// </summary>
    public async Task LoadAsync(BookReportRequest request, CancellationToken ct = default)
    {
        // Stored before the first await, so ToggleScope and row rebuilds use this request even if
        // the load later fails.
        _request = request;
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            // Guid.Empty skips the book lookup; the book stays null and the request's title is
            // used instead.
            var book = request.BookId == Guid.Empty ? null : await _books.GetByIdAsync(request.BookId, ct);
            _bookTitle = book?.Title ?? request.BookTitle;
            // _bookLanguage is only overwritten by a non-empty language, so a book without one
            // keeps the language already set.
            if (!string.IsNullOrEmpty(book?.Language)) _bookLanguage = book.Language;
            _lessonLabel = request.LessonLabel ?? "";
            var pages = book is null ? [] : await _pages.GetForBookAsync(book.Id, ct);
            // Whole-book reanalysis of a row is only offered when the book has more than one page.
            _bookHasMultiplePages = pages.Count > 1;
            // With no book, every session of the reader is fetched and only the bookless ones
            // kept.
            var sessions = request.BookId == Guid.Empty
                ? (await _sessions.GetForUserAsync(request.ReaderId, ct: ct)).Where(s => s.BookId is null).ToList()
                : await _sessions.GetForUserAndBookAsync(request.ReaderId, request.BookId, ct);
            // All sessions show when Whole book is on or the request names no session; otherwise
            // only the named one. Example: sessions A, S and B, request naming S, Whole book off:
            // only S is shown.
            var shown = sessions
                .Where(s => ShowWholeBook || request.SessionId is null || s.Id == request.SessionId)
                .OrderByDescending(s => s.StartedAt)
                .ToList();
            // Reviewing, and so reassigning, is allowed to a signed-in user who is not the reader.
            _canReview = _auth.CurrentRole is not null && _auth.CurrentUserId != request.ReaderId;
            _commentAuthorKind = CommentAuthorship.Of(_auth);

            // Old rows detach their karaoke before being dropped.
            foreach (var old in Readings) old.DetachKaraoke();
            Readings.Clear();
            foreach (var session in shown)
            {
                // Rows are built one at a time, in the newest-first order of shown.
                Readings.Add(await BuildRowAsync(session, pages, request, ct));
            }
            HeaderTitle = _bookTitle;
            UpdateSummary();
            IsEmpty = Readings.Count == 0;
            UpdateWholeReportActions();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Reading report load failed");
            ErrorMessage = "The report could not be loaded.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task<BookReadingRow> BuildRowAsync(
        ReadingSession session, IReadOnlyList<Page> pages, BookReportRequest request, CancellationToken ct)
    {
        // A missing analysis or unreadable JSON gives empty alignment and segments, and overrides
        // are only fetched when there are aligned units to override.
        var analysis = await _sessions.GetAnalysisAsync(session.Id, ct);
        var alignment = Deserialize<CharAlignment>(analysis?.AlignmentJson);
        var segments = Deserialize<TranscriptSegment>(analysis?.TranscriptJson);
        var overrides = alignment.Count == 0 ? [] : await _sessions.GetMarkOverridesAsync(session.Id, ct);
        // The newest entry for each unit wins; a revert takes the correction back.
        var corrected = overrides
            .GroupBy(o => o.ReferenceIndex)
            .Select(g => g.OrderByDescending(o => o.CreatedAt).First())
            .Where(o => !o.IsRevert && o.CorrectedType == AlignmentType.Match)
            .Select(o => o.ReferenceIndex);
        // Chinese, Japanese and Korean books are set as character scripts, which makes the report
        // PDF halve its line width and cut lines without looking for spaces.
        var cjk = _bookLanguage.StartsWith("zh") || _bookLanguage.StartsWith("ja") || _bookLanguage.StartsWith("ko");
        // Anything but a positive duration leaves DurationText empty; 95 seconds shows as 1:35.
        var duration = session.EndedAt - session.StartedAt;
        // ReferenceText is the whole book's text for a whole-book take, otherwise the page
        // TakeText finds. Playback exists only with a non-empty recording path, and
        // ReportReaderKind is null without a recording, else the capture kind or "reading".
        var row = new BookReadingRow
        {
            SessionId = session.Id,
            Session = session,
            Analysis = analysis,
            StartedAt = session.StartedAt,
            DateDisplay = session.StartedAt.LocalDateTime.ToString("ddd d MMM yyyy · HH:mm"),
            BookTitle = session.BookTitleSnapshot ?? _bookTitle,
            LessonLabel = _lessonLabel,
            ReaderName = request.ReaderName,
            DurationText = duration is { TotalSeconds: > 0 } d ? $"{(int)d.TotalMinutes}:{d.Seconds:00}" : "",
            ScorePct = analysis?.OverallScorePct ?? 0,
            CanDelete = _auth.CurrentRole is not null,
            CanReassign = _canReview,
            Language = _bookLanguage,
            IsEchoRead = session.CaptureKind == "echo",
            EchoLabel = session.EchoUnit ?? "",
            CanShare = _share.IsSupported,
            CanExport = true,
            Playback = string.IsNullOrEmpty(session.RecordingBlobPath)
                ? null
                : new RecordingPlaybackController(_audio, _blobs, _logger, session.RecordingBlobPath),
            PageImages = pages.Where(p => !p.Skipped && p.ImageBlobPath is not null).Select(p => p.ImageBlobPath!).ToList(),
            ReferenceText = analysis?.ReferenceScope == WholeBookScope ? BookText(pages) : TakeText(pages, alignment),
            IsWholeBookScope = analysis?.ReferenceScope == WholeBookScope,
            HasAnalysisHistory = _analysisHistory.TryGetValue(session.Id, out var history) && history.Count > 0,
            IsReanalysisUndone = _undoneReadings.IsUndone(session.Id),
            ReportReaderKind = session.RecordingBlobPath is null ? null : session.CaptureKind ?? "reading",
            TranscriptPreview = string.Join(" ", segments.Select(s => s.Text)),
            TranscriptUsesCharacterScript = cjk,
        };
        // Reanalysis needs a recording and non-blank reference text; whole-book reanalysis also
        // needs a book with more than one page.
        row.CanReanalyse = row.HasRecording && !string.IsNullOrWhiteSpace(row.ReferenceText);
        row.ReanalyseBlockedText = row.CanReanalyse ? "" : "There is no recording or book text to analyse again.";
        row.CanReanalyseWholeBook = row.CanReanalyse && _bookHasMultiplePages;
        // The review starts from the stored alignment with the winning corrections applied. Its
        // Display drives the cells, and ApplyScore reads it, so both must follow this line.
        row.MarkReview = new MarkReviewSession(session.Id, alignment, corrected);
        row.BuildAlignmentCells(row.MarkReview.Display, alignment, segments, _bookLanguage, Layout);
        row.RefreshAdjustAffordance();
        ApplyScore(row);
        return row;
    }

    /// <summary>The analysis scope of a take scored against every page of its book.</summary>
    private const string WholeBookScope = "book";

    /// <summary>Earlier analyses of each reanalysed session, newest last, for Undo reanalysis.</summary>
    private readonly Dictionary<Guid, Stack<Analysis>> _analysisHistory = [];

    /// <summary>
    /// Skipped pages are left out; each page gives its reference text, else its OCR text, else an
    /// empty string, joined by newlines.
    /// </summary>
    private static string BookText(IReadOnlyList<Page> pages) =>
        string.Join("\n", pages.Where(p => !p.Skipped).Select(p => p.ReferenceText ?? p.OriginalOcrText ?? ""));

    /// <summary>
    /// The text a take was scored against: the page (or the whole book) whose words are the take's
    /// expected words; when the text has changed since, the page the take reads best against.
    /// </summary>
    private string TakeText(IReadOnlyList<Page> pages, IReadOnlyList<CharAlignment> alignment)
    {
        var texts = pages.Where(p => !p.Skipped).Select(p => p.ReferenceText ?? p.OriginalOcrText ?? "").ToList();
        // With no alignment or fewer than two pages there is nothing to choose between, so the
        // book text is returned.
        if (alignment.Count == 0 || texts.Count < 2) return BookText(pages);
        // Each page, then the whole book, is scored against an empty said text only to get its
        // expected-word sequence; the first whose sequence equals the take's stored expected words
        // is the text. Example: if page 2 yields exactly those words, page 2 is returned. When
        // none matches, BestPage chooses by score.
        var expected = alignment.Where(a => a.Expected is not null).Select(a => a.Expected).ToList();
        return texts.Append(BookText(pages)).FirstOrDefault(t =>
                   ReadingScoreCalculator.CalculateAnalyzed(t, "", _bookLanguage).Alignment.Select(a => a.Expected).SequenceEqual(expected))
               ?? BestPage(texts, alignment);
    }

    /// <summary>The page whose text the take's said words score best against.</summary>
    private string BestPage(IReadOnlyList<string> texts, IReadOnlyList<CharAlignment> alignment)
    {
        // The said words of the take are joined with spaces and scored against each page.
        var said = string.Join(" ", alignment.Where(a => a.Said is not null).Select(a => a.Said));
        // With no texts, MaxBy gives null and the result is an empty string.
        return texts.MaxBy(t => ReadingScoreCalculator.CalculateAnalyzed(t, said, _bookLanguage).Score.ScorePct) ?? "";
    }

    /// <summary>
    /// Blank or unreadable JSON yields an empty list, so a row still builds, with no cells, instead
    /// of failing the load; only JsonException is caught.
    /// </summary>
    private static List<T> Deserialize<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, AlignmentJson.Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Score, word counts and narration from the marks as the reviewer leaves them.</summary>
    private static void ApplyScore(BookReadingRow row)
    {
        // Without an analysis there is no score; the text only says whether a recording exists.
        if (row.Analysis is null)
        {
            row.ScoreText = row.HasRecording ? "Not analysed yet" : "No recording";
            row.WordsSummaryText = "";
            return;
        }
        var display = row.MarkReview?.Display ?? [];
        var score = row.MarkReview?.Score ?? default;
        // With no display units the stored analysis score and counts are shown; otherwise they
        // come from the marks as the reviewer corrected them. Example: 8 of 10 correct and one
        // corrected gives 9 of 10 and a higher percentage.
        row.ScoreText = display.Count == 0 ? $"{row.Analysis.OverallScorePct:0}%" : $"{score.ScorePct:0}%";
        row.WordsSummaryText = display.Count == 0
            ? $"{row.Analysis.WordsCorrect} of {row.Analysis.WordsExpected} correct"
            : $"{score.Correct} of {score.Expected} correct · {score.Missed} missed · {score.Substituted} misread · {score.Inserted} added";
        // PartialReadText is only set for a partial read, so a row keeps whatever it had before
        // otherwise.
        if (row.Analysis.IsPartialRead)
        {
            row.PartialReadText = $"Read {row.Analysis.PartialWordsAttempted} of {row.Analysis.PartialWordsTotal} words";
        }
        // Only missed and misread units are narrated, in display order and at most 12; added words
        // are never named.
        var mistakes = display
            .Where(a => a.Kind is AlignmentType.Missed or AlignmentType.Substituted)
            .Take(MaxNarratedMistakes)
            .Select(a => new ReadingMistake
            {
                Kind = a.Kind == AlignmentType.Missed ? ReadingMistakeKind.Missed : ReadingMistakeKind.Misread,
                Expected = a.Expected ?? "",
                Said = a.Said,
                ReferenceIndex = a.ReferenceIndex,
                UnitCount = 1,
            })
            .ToList();
        // IsPerfect needs at least one unit and no mistakes, so an empty alignment is not perfect;
        // HiddenCount is always 0 here.
        row.Narration = new ReadingNarrationVm(
            new ReadingNarration { Mistakes = mistakes, HiddenCount = 0, IsPerfect = display.Count > 0 && mistakes.Count == 0 },
            score.Correct, score.Expected);
    }

    /// <summary>A reviewer's correction re-marks the row's cells and rescores it at once, then stores it.</summary>
    private void HookMarkReview(BookReadingRow row)
    {
        if (row.MarkReview is not { } review) return;
        // Cells and score are updated before the save, so the view changes at once even when
        // storing then fails.
        review.Changed += async (_, _) =>
        {
            row.RebuildAlignmentCellTypes(review.Display);
            ApplyScore(row);
            try
            {
                // Failures are caught here because nothing awaits this handler.
                await review.SaveAsync(_sessions, "report review");
                StatusMessage = "Marks saved.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Saving mark overrides failed");
                ErrorMessage = "The marks could not be saved.";
            }
        };
    }

    /// <summary>
    /// Rows that already have a comments session, or any row when there is no comments service, are
    /// skipped, so calling this again does not subscribe a row twice.
    /// </summary>
    private void OnCommentsChanged()
    {
        foreach (var row in Readings)
        {
            if (row.Comments is not null || _comments is null) continue;
            row.Comments = new ReaderCommentsSession(_comments, row.Session.UserId,
                new AlmeBex.Core.Teaching.CommentAnchor(AlmeBex.Core.Teaching.CommentAnchorKind.Session, row.SessionId),
                _commentAuthorKind, _auth.CurrentUserId, _auth.CurrentRole is UserRole.Admin or UserRole.Manager,
                logger: _logger);
            // After each change the row's comments are fetched again.
            row.Comments.Mutated += async (_, _) => await LoadCommentsAsync(row);
            // Not awaited; LoadCommentsAsync catches and logs its own failures.
            _ = LoadCommentsAsync(row);
        }
    }

    /// <summary>Hands the reading's comments panel the reader's comments on this reading.</summary>
    private async Task LoadCommentsAsync(BookReadingRow row)
    {
        try
        {
            // All of the reader's comments are fetched, and only those on this reading are kept.
            var all = await _comments!.ListForReaderAsync(row.Session.UserId);
            row.Comments?.Apply(all.Where(c => c.SessionId == row.SessionId).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Comments on reading {SessionId} could not be loaded", row.SessionId);
        }
    }

    private IEnumerable<BookReadingRow> ReanalysableRows() => Readings.Where(IsReanalysableRow);

    private void UpdateReanalyseWholeReport()
    {
        // Whole-report reanalysis is offered only in whole-book view, with at least one
        // reanalysable row and no run already going. ReanalysableCount and WholeReportTitle are
        // computed, so they are announced here.
        CanReanalyseWholeReport = ShowWholeBook && ReanalysableCount > 0 && !IsReanalysingWholeReport;
        OnPropertyChanged(nameof(ReanalysableCount));
        OnPropertyChanged(nameof(WholeReportTitle));
    }

    /// <summary>
    /// The flag flips before the reload so LoadAsync's session filter sees the new scope.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleScope))]
    private async Task ToggleScope()
    {
        ShowWholeBook = !ShowWholeBook;
        if (_request is not null) await LoadAsync(_request);
    }

    /// <summary>
    /// Per-recording reanalysis is turned off while a whole-report run is going.
    /// </summary>
    public bool CanReanalyzeRecording => !IsReanalysingWholeReport;
    public bool CanReanalyzeWholeRecording => !IsReanalysingWholeReport;
    public bool CanReanalyzeWholeReport => CanReanalyseWholeReport;
    public bool IsEditorOpen => false;

    /// <summary>
    /// Recording → transcription → alignment → score against the text the take was scored against,
    /// stored as the session's new analysis with the take's reference scope.
    /// </summary>
    public Task ReanalyzeRecordingAsync(BookReadingRow row, CancellationToken ct = default) =>
        ReanalyseAgainstAsync(row, _ => row.ReferenceText!, row.Analysis?.ReferenceScope, ct);

    /// <summary>
    /// The caller picks the reference text from the book's pages, and the scope is stored on the
    /// new analysis.
    /// </summary>
    private async Task ReanalyseAgainstAsync(BookReadingRow row, Func<IReadOnlyList<Page>, string> reference, string? scope,
        CancellationToken ct = default)
    {
        // Rows without recording or text, and rows already being reanalysed, are left alone.
        if (!row.CanReanalyse || row.IsReanalysing) return;
        row.IsReanalysing = true;
        try
        {
            // A bookless session gets no pages, so the reference function receives an empty list.
            var pages = row.Session.BookId is { } bookId ? await _pages.GetForBookAsync(bookId, ct) : [];
            var analysis = await _reanalysis.ReanalyseAsync(row.Session, reference(pages), row.Language, ct);
            // A null analysis means nothing was heard; the stored analysis and the row stay as
            // they were.
            if (analysis is null)
            {
                StatusMessage = "Nothing was heard in the recording; the report is unchanged.";
                return;
            }
            // ReanalyzeRecordingAsync passes the row's current scope, so a page take stays a page
            // take.
            analysis.ReferenceScope = scope!;
            await _sessions.CompleteAsync(row.SessionId, analysis, ct);
            // The previous analysis is pushed only after the new one is stored, and only if there
            // was one, so each stack entry is an analysis that was actually replaced.
            if (row.Analysis is { } previous)
            {
                if (!_analysisHistory.TryGetValue(row.SessionId, out var history))
                    _analysisHistory[row.SessionId] = history = new Stack<Analysis>();
                history.Push(previous);
            }
            // Rebuilt rows read IsReanalysisUndone from _undoneReadings, so the session's state is
            // set before the rebuild.
            _undoneReadings.MarkRescored(row.SessionId);
            ReanalyseConfirmation = "Reanalysis done.";
            await ReplaceRowAsync(row, pages, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Reanalysis of {SessionId} failed", row.SessionId);
            ErrorMessage = "The recording could not be reanalysed.";
        }
        finally
        {
            // Cleared on every path, including the early return when nothing was heard.
            row.IsReanalysing = false;
        }
    }

    /// <summary>Reanalyses the recording against every page of its book.</summary>
    public Task ReanalyzeWholeRecordingAsync(BookReadingRow row) =>
        ReanalyseAgainstAsync(row, BookText, WholeBookScope);

    /// <summary>Reanalyses a take scored against the whole book against the one page it reads best against.</summary>
    public async Task RestoreMarkReviewPageScopeAsync(BookReadingRow row)
    {
        // The page chosen is the one the row's current alignment scores best against, and the new
        // analysis gets the "page" scope.
        row.IsRestoringPageScope = true;
        try
        {
            await ReanalyseAgainstAsync(row,
                pages => BestPage(pages.Where(p => !p.Skipped).Select(p => p.ReferenceText ?? p.OriginalOcrText ?? "").ToList(), row.Alignments),
                "page");
        }
        finally
        {
            row.IsRestoringPageScope = false;
        }
    }

    /// <summary>Puts the analysis the last reanalysis replaced back as the session's analysis.</summary>
    public async Task UndoReanalysisAsync(BookReadingRow row)
    {
        // Pops the analysis the last reanalysis replaced. Example: original A reanalysed to B and
        // then C leaves A and B stacked; one undo restores B, a second restores A.
        if (!_analysisHistory.TryGetValue(row.SessionId, out var history) || history.Count == 0) return;
        row.IsUndoingReanalysis = true;
        try
        {
            await _sessions.CompleteAsync(row.SessionId, history.Pop());
            _undoneReadings.MarkUndone(row.SessionId);
            StatusMessage = "Reanalysis undone.";
            // Pages are fetched again, and the row rebuilt, without a cancellation token.
            await ReplaceRowAsync(row, row.Session.BookId is { } bookId ? await _pages.GetForBookAsync(bookId) : [], default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Undoing the reanalysis of {SessionId} failed", row.SessionId);
            ErrorMessage = "The reanalysis could not be undone.";
        }
        finally
        {
            row.IsUndoingReanalysis = false;
        }
    }

    /// <summary>The header's summary of the readings shown.</summary>
    private void UpdateSummary()
    {
        // The header's labels are computed from Readings, so they are announced after every change
        // to it.
        OnPropertyChanged(nameof(ReportedDateLabel));
        OnPropertyChanged(nameof(ReportReaderSummary));
        OnPropertyChanged(nameof(WordsLabel));
        // The average uses each row's stored ScorePct, which is 0 without an analysis. Example:
        // rows at 80 and 90 give "average 85%".
        SummaryText = Readings.Count == 0
            ? ""
            : $"{_request!.ReaderName} · {Readings.Count} reading(s) · average {Readings.Average(r => r.ScorePct):0}%";
    }

    /// <summary>Swaps the row for one rebuilt from the session's stored analysis.</summary>
    private async Task ReplaceRowAsync(BookReadingRow row, IReadOnlyList<Page> pages, CancellationToken ct)
    {
        // The fresh row is built with the current request, so a load must have run first.
        var fresh = await BuildRowAsync(row.Session, pages, _request!, ct);
        var at = Readings.IndexOf(row);
        row.DetachKaraoke();
        // A row that is no longer in Readings is not put back; only the summary is refreshed.
        if (at >= 0) Readings[at] = fresh;
        UpdateSummary();
    }

    public async Task ReanalyzeWholeReportAsync()
    {
        // Starting again cancels a run already going before its token is replaced.
        _reanalyseWholeReportCts?.Cancel();
        var cts = _reanalyseWholeReportCts = new CancellationTokenSource();
        IsReanalysingWholeReport = true;
        try
        {
            var rows = ReanalysableRows().ToList();
            // The rows are listed once before the loop, which checks for cancellation only between
            // readings; a cancelled reading raises OperationCanceledException out of
            // ReanalyzeRecordingAsync.
            for (var i = 0; i < rows.Count && !cts.IsCancellationRequested; i++)
            {
                ReanalyseWholeReportProgress = $"Analysing reading {i + 1} of {rows.Count}: {rows[i].BookTitle}";
                await ReanalyzeRecordingAsync(rows[i], cts.Token);
            }
            ReanalyseConfirmation = $"Reanalysis done for {rows.Count} readings.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Reanalysis stopped.";
        }
        finally
        {
            // The running flag, progress text and whole-report action all reset whether the run
            // finished, stopped or failed.
            IsReanalysingWholeReport = false;
            ReanalyseWholeReportProgress = "";
            UpdateReanalyseWholeReport();
        }
    }

    /// <summary>
    /// Completes at once; the running loop sees the cancellation between readings or through its
    /// token.
    /// </summary>
    public Task CancelReanalyzeWholeReportAsync()
    {
        CancelReanalyseWholeReport();
        return Task.CompletedTask;
    }

    public string ReanalysisStatus => ReanalyseWholeReportProgress;

    /// <summary>
    /// ReanalysisStatus mirrors the progress text, so it is announced with each change.
    /// </summary>
    partial void OnReanalyseWholeReportProgressChanged(string value) => OnPropertyChanged(nameof(ReanalysisStatus));

    /// <summary>Saves the reading's recording where the user picks.</summary>
    public async Task DownloadRecordingAsync(BookReadingRow row)
    {
        // Without a recording there is nothing to save; the recording's extension sets both the
        // suggested file name and the only file type offered.
        if (row.Session.RecordingBlobPath is not { } blob) return;
        var ext = Path.GetExtension(blob);
        var target = await _filePicker.SaveFileAsync(ExportFileNaming.ForRow(row) + ext, [ext]);
        // A cancelled picker leaves nothing written.
        if (target is null) return;
        // File.Create replaces any existing file at the picked path.
        await using (var audio = await _blobs.DownloadAsync(blob))
        await using (var file = File.Create(target))
            await audio.CopyToAsync(file);
        StatusMessage = $"Saved to {target}.";
    }

    /// <summary>Gathers the whole book's recordings into one archive in the temp folder.</summary>
    private async Task PrepareMergedRecordingAsync()
    {
        // The gate lets one call build the zip at a time; once a path is stored, later calls
        // return at once and reuse the same file.
        await _mergeGate.WaitAsync();
        try
        {
            if (_mergedRecordingPath is not null) return;
            // A new Guid keeps each gathered archive's name distinct in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), $"{WholeReportTitle}-{Guid.NewGuid():N}.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Recordings go in oldest first, one entry per reanalysable row, named after its
                // book and time.
                foreach (var row in ReanalysableRows().OrderBy(r => r.StartedAt))
                {
                    var entry = zip.CreateEntry(ExportFileNaming.ForRow(row) + Path.GetExtension(row.Session.RecordingBlobPath));
                    await using var audio = await _blobs.DownloadAsync(row.Session.RecordingBlobPath!);
                    await using var stream = entry.Open();
                    await audio.CopyToAsync(stream);
                }
            }
            // The path is remembered only after every entry is written, so a failed gather leaves
            // it null and the download ends early.
            _mergedRecordingPath = path;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gathering the whole book's recordings failed");
            // A failed gather turns the whole-recording download off.
            CanDownloadWholeRecording = false;
        }
        finally
        {
            _mergeGate.Release();
        }
    }

    private void CleanUpMerged()
    {
        try
        {
            // Only IOException is caught and logged.
            File.Delete(_mergedRecordingPath!);
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "Merged recording not removed");
        }
    }

    public async Task DownloadWholeRecordingAsync()
    {
        IsDownloadingWholeRecording = true;
        try
        {
            await PrepareMergedRecordingAsync();
            // No archive was gathered, so there is nothing to save.
            if (_mergedRecordingPath is null) return;
            var target = await _filePicker.SaveFileAsync(WholeReportTitle + ".zip", [".zip"]);
            if (target is null) return;
            // The temp archive is copied, not moved, so it stays for later downloads; the picked
            // file is replaced if it exists.
            File.Copy(_mergedRecordingPath, target, overwrite: true);
            StatusMessage = $"Saved to {target}.";
        }
        finally
        {
            IsDownloadingWholeRecording = false;
        }
    }

    public async Task DeleteReadingAsync(BookReadingRow row)
    {
        // The session is deleted first, so a failed delete leaves the row on screen.
        await _sessions.DeleteAsync(row.SessionId);
        row.DetachKaraoke();
        Readings.Remove(row);
        IsEmpty = Readings.Count == 0;
        UpdateWholeReportActions();
    }

    public Task<IReadOnlyList<ReaderOption>> GetReaderOptionsAsync(BookReadingRow row) =>
        ActivityReassignSupport.BuildOptionsAsync(_users);

    /// <summary>
    /// Moving a reading to its own reader does nothing; otherwise the row leaves this report.
    /// </summary>
    public async Task ReassignReaderAsync(BookReadingRow row, ReaderOption target)
    {
        if (target.Id == row.Session.UserId) return;
        await _sessions.ReassignAsync(row.SessionId, target.Id);
        row.DetachKaraoke();
        Readings.Remove(row);
        StatusMessage = $"Moved to {target.Name}.";
    }

    /// <summary>The report as text: one line per reading and its marks.</summary>
    [RelayCommand]
    private void CopyWholeReport()
    {
        // The first line holds the book title and summary; each reading adds a line with its date,
        // score and counts, followed by one indented line per mark.
        var lines = new List<string> { $"{HeaderTitle}\t{SummaryText}" };
        foreach (var row in Readings)
        {
            lines.Add($"{row.DateDisplay}\t{row.ScoreText}\t{row.WordsSummaryText}");
            // A reviewer's correction prints as Corrected; any other mark prints the machine's
            // verdict.
            lines.AddRange(row.MarkReview?.Rows.Select(m => $"\t{m.Word}\t{(m.IsCorrected ? "Corrected" : m.MachineVerdict)}") ?? []);
        }
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(string.Join(Environment.NewLine, lines));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        StatusMessage = "Report copied.";
    }
}

/// <summary>File names for report exports.</summary>
public static class ExportFileNaming
{
    /// <summary>
    /// Book title, a dash, then the local start time as yyyyMMdd-HHmm.
    /// </summary>
    public static string ForRow(BookReadingRow row) =>
        Safe($"{row.BookTitle}-{row.StartedAt.LocalDateTime:yyyyMMdd-HHmm}");

    /// <summary>
    /// Named after the first row's book, or "reading" with no rows, and the given day.
    /// </summary>
    public static string ForWholeBook(IReadOnlyList<BookReadingRow> rows, DateTimeOffset readAt) =>
        Safe($"{rows.FirstOrDefault()?.BookTitle ?? "reading"}-{readAt.LocalDateTime:yyyyMMdd}");

    /// <summary>
    /// Spaces and characters the platform forbids in file names each become an underscore, so "Red
    /// Hat" becomes "Red_Hat".
    /// </summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
}

/// <summary>Which stored sessions a report can upload again.</summary>
public static class ReportUploadSelector
{
    /// <summary>A take with audio but no book text to score against.</summary>
    public static bool IsAudioOnlySession(ReadingSession session) => session.BookId is null;

    /// <summary>
    /// Both spelling and dictation captures count as spelling tests.
    /// </summary>
    public static bool IsSpellingTestSession(ReadingSession session) => session.CaptureKind is "spelling" or "dictation";
}
