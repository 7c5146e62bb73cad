/*
 * Builds the spelling report in stages. InitializeAsync loads the readers and spelling lists and
 * restores the remembered reader, language, list and section, then LoadScopeAsync fetches the
 * matching sessions and their word submissions and fills the session rows, word rows and totals.
 * Changing the reader or section reloads the scope, while changing the list first reloads that
 * list's sections. The _suppressReload flag stops these change handlers from loading while several
 * selections are set together. Each scope load ends by reading the school test result for the
 * chosen reader, list and section, whose edited fields, new photos and read-back words stay
 * pending until SaveSchoolResultAsync writes them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Spelling;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

// The report's loading: readers, spelling lists and sections, the sessions and words in scope, and the
// school test result of a section (read from a photo of the marked test, then saved).
public sealed partial class SpellingPortfolioViewModel
{
    private static readonly string[] PickableLanguages = ["en", "zh", "ja", "es", "pt"];
    private const string DefaultLanguage = "en";

    /// <summary>
    /// Spelling lists of the current user by id, filled by InitializeAsync; session rows and
    /// requests use it for the live title and the language, falling back to the session's snapshot
    /// title.
    /// </summary>
    private readonly Dictionary<Guid, Book> _booksById = new();
    /// <summary>
    /// Maps each user's id to its auth user id, so a school photo is uploaded under the reader's
    /// auth id rather than the signed-in one.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _readerAuthIds = new();
    /// <summary>
    /// Raised by every LoadScopeAsync call; a load whose number is no longer current drops its
    /// results, so only the newest load fills the report.
    /// </summary>
    private int _loadGeneration;

    public SpellingPortfolioViewModel(
        IBookRepository books,
        IPageRepository pages,
        ISpellingSessionRepository sessions,
        IUserRepository users,
        IAuthService auth,
        ILogger<SpellingPortfolioViewModel> logger,
        Core.Navigation.IViewSelectionMemory selectionMemory,
        IReaderAccessGrantRepository? grants = null,
        ISessionRepository? readingSessions = null,
        IReaderCommentRepository? comments = null,
        Services.IShareService? share = null,
        ISchoolSpellingResultRepository? schoolResults = null,
        ISpellingBookRepository? spellingBooks = null,
        ISchoolTestReader? schoolTestReader = null,
        Services.IImageCaptureService? imageCapture = null,
        Services.IWebcamCaptureService? webcam = null,
        Services.IFilePickerService? filePicker = null,
        Services.IPdfImportService? pdfImport = null)
    {
        // The optional services may be null, and the features that need them switch off; for
        // example, ShowSchoolTest stays false without a school result repository.
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _users = users;
        _auth = auth;
        _logger = logger;
        _selectionMemory = selectionMemory;
        _grants = grants;
        _readingSessions = readingSessions;
        _comments = comments;
        _share = new Services.PageReportShare(share);
        _schoolResults = schoolResults;
        _spellingBooks = spellingBooks;
        _schoolTestReader = schoolTestReader;
        _schoolImageCapture = imageCapture;
        _schoolWebcam = webcam;
        _schoolFilePicker = filePicker;
        _schoolPdfImport = pdfImport;
        _listTitles = new SpellingListTitles(pages, logger, spellingBooks);
        // The role is read once here, so a role change after construction is not seen by this
        // instance.
        _isReviewer = auth.CurrentRole is UserRole.Manager or UserRole.Admin;
    }

    public ObservableCollection<SchoolTestPhotoVm> SchoolPhotos => _schoolPhotos;
    public ObservableCollection<SchoolTestWordRow> SchoolWordRows => _schoolWordRows;

    private static string ModeLabel(SpellingMode mode) => ActivityTypeLabels.Label(mode);

    /// <summary>Telemetry for the report needs no switch on this desktop build.</summary>
    public Task EnsureSpellingTelemetryEnabledAsync() => Task.CompletedTask;

    /// <summary>The results chart is not drawn on this build: there is no chart renderer for it.</summary>
    public Task ApplyPlotSettingsAsync() => Task.CompletedTask;

    private void ClearReversals()
    {
        ReversalPairs.Clear();
        ReversalWords.Clear();
        HasReversalData = HasReversalTrend = HasReversalFocus = HasReversalCoverageNote = false;
    }

    private void ClearResultsPlot()
    {
        ResultsPlotImage = null;
        HasResultsPlot = false;
        HasResultsPlotOmitted = false;
    }

    public void ReleasePreviewImage() => ReleasePreviews();

    /// <summary>
    /// Runs without being awaited; it only refetches thumbnail URLs for photos that already have a
    /// saved blob path.
    /// </summary>
    public void RestorePreviewImage() => _ = LoadSchoolThumbnailsAsync();

    /// <summary>Loads the readers and spelling lists, restores the last selection and shows its report.</summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        // Setting the selections below fires their change handlers; with this flag set, those
        // handlers only notify and do not start a scope load for each step.
        _suppressReload = true;
        try
        {
            // AllReaders is the pseudo entry for every reader and always comes first; a reviewer
            // can pick only when there is more than one real reader.
            var readers = await ActivityReassignSupport.BuildOptionsAsync(_users);
            foreach (var u in await _users.GetAllAsync()) _readerAuthIds[u.Id] = u.AuthUserId;
            _readers.Clear();
            _readers.Add(AllReaders);
            foreach (var r in readers) _readers.Add(r);
            CanPickReader = _isReviewer && readers.Count > 1;

            // Only books flagged as spelling lists take part; an empty result shows the no-lists
            // notice, and the language picker appears only with more than one language choice.
            var books = (await _books.GetForCurrentUserAsync()).Where(b => b.IsSpellingList).ToList();
            _booksById.Clear();
            _sets.Clear();
            foreach (var b in books)
            {
                _booksById[b.Id] = b;
                _sets.Add(new ListOption(b.Id, b.Title));
            }
            ShowNoLists = books.Count == 0;
            RebuildLanguageChoices(books.Select(b => b.Language));
            ShowLanguagePicker = LanguageChoices.Count > 1;

            // The recalled choices are applied in order reader, language, list, section, because
            // the sections exist only after LoadSectionsAsync has run for the restored list.
            RecallSelection();
            _restoreRecalled = true;
            // With no remembered reader, a reviewer sees all readers, and anyone else sees their
            // own reader if listed, else all readers.
            SelectedReader = _readers.FirstOrDefault(r => r.Id == _restore?.ReaderId)
                ?? (_isReviewer ? AllReaders : _readers.FirstOrDefault(r => r.Id == _auth.CurrentUserId) ?? AllReaders);
            SelectedLanguage = LanguageChoices.FirstOrDefault(l => l.Code == _restore?.LanguageCode);
            SelectedSet = _sets.FirstOrDefault(s => s.BookId == _restore?.SetId);
            await LoadSectionsAsync();
            // The extra null check keeps a remembered choice with no section from matching a
            // section by null; if none matches, a list with exactly one section gets that section.
            SelectedSection = Sections.FirstOrDefault(s => s.SectionIndex == _restore?.SectionIndex && _restore?.SectionIndex is not null)
                ?? OnlySection;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Spelling report failed to load");
            ErrorMessage = ex.Message;
        }
        finally
        {
            _restoreRecalled = false;
            _suppressReload = false;
        }
        // Runs after the flag is cleared and even when loading failed, so the report reflects
        // whatever selections were set.
        await LoadScopeAsync();
    }

    partial void OnSelectedReaderChanged(ReaderOption? value) => Reload();

    /// <summary>
    /// A new list invalidates the current sections, so this handler reloads them before the scope
    /// instead of calling Reload directly.
    /// </summary>
    partial void OnSelectedSetChanged(ListOption? value)
    {
        if (_suppressReload) return;
        _ = ReloadSetAsync();
    }

    partial void OnSelectedSectionChanged(SectionOption? value) => Reload();

    /// <summary>
    /// Notifies every time but loads only when not suppressed; the selection is remembered before
    /// the load, so a failed load still keeps the choice.
    /// </summary>
    private void Reload()
    {
        NotifyScopeChanged();
        if (_suppressReload) return;
        RememberSelection();
        _ = LoadScopeAsync();
    }

    private async Task ReloadSetAsync()
    {
        // Suppression stops the SelectedSection assignment from loading the scope for a section of
        // the old list; the single Reload after the finally does the load once.
        _suppressReload = true;
        try
        {
            await LoadSectionsAsync();
            SelectedSection = OnlySection;
        }
        finally
        {
            _suppressReload = false;
        }
        Reload();
    }

    /// <summary>A list of one section has no picker: that section is the picked one.</summary>
    private SectionOption? OnlySection => _sectionOptions is [var only] ? only : null;

    /// <summary>
    /// The reference texts of the pages that are not skipped are joined in page order with newlines
    /// and parsed as one text, so a section can run across page breaks.
    /// </summary>
    private async Task LoadSectionsAsync()
    {
        _sections.Clear();
        _sectionOptions.Clear();
        if (SelectedSet is { } set)
        {
            var pages = await _pages.GetForBookAsync(set.BookId);
            _sections.AddRange(ListText.Parse(string.Join("\n",
                pages.Where(p => !p.Skipped).OrderBy(p => p.PageNumber).Select(p => p.ReferenceText))));
            // The titles are seeded so that SpellingListTitles can name this list's sections
            // without reading the pages again.
            _listTitles.Seed(set.BookId, _sections.Select(s => s.DisplayTitle));
            // An untitled section is named from its zero-based index: index 0 becomes "Section 1".
            foreach (var s in _sections)
                _sectionOptions.Add(new SectionOption
                {
                    Name = string.IsNullOrWhiteSpace(s.Title) ? $"Section {s.Index + 1}" : s.Title,
                    Cards = s.Cards,
                    SectionIndex = s.Index,
                });
        }
        ShowSectionPicker = _sectionOptions.Count > 1;
        NotifyScopeChanged();
    }

    /// <summary>The sessions, words and totals of the current reader, list and section.</summary>
    private async Task LoadScopeAsync()
    {
        // Example: calls A (generation 1) and B (generation 2) overlap; when A's queries finish,
        // _loadGeneration is 2, so A returns without touching the rows, and only B clears
        // IsLoading.
        var generation = ++_loadGeneration;
        IsLoading = true;
        try
        {
            // A null reader id asks for every reader's sessions, and a null SelectedSection keeps
            // sessions of every section.
            Guid? readerId = IsAllReaders ? null : SelectedReader!.Id;
            // Sessions are sorted newest first; FillTotals depends on this order for its trend.
            var sessions = (await _sessions.QueryAsync(readerId, SelectedSet?.BookId))
                .Where(s => SelectedSection is null || s.SectionIndex == SelectedSection.SectionIndex)
                .OrderByDescending(s => s.StartedAt)
                .ToList();
            var submissions = await _sessions.GetSubmissionsForSessionsAsync(sessions.Select(s => s.Id).ToList());
            // This is the last point where a newer load can win before the rows are cleared and
            // refilled.
            if (generation != _loadGeneration) return;

            ClearScope();
            FillSessions(sessions);
            FillWords(submissions);
            FillTotals(sessions);
            ListLabel = SelectedSection?.Name ?? SelectedSet?.Title ?? "";
            // With newest-first order, the first session that has an analysis date is the most
            // recently started marked one.
            ReportProvenanceText = sessions.FirstOrDefault(s => s.AnalysedAt is not null) is { } last
                ? $"Marked by {last.AnalysisAppVersion ?? "the app"}, {last.AnalysedAt:d MMM yyyy}"
                : "";
            await LoadSchoolResultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Spelling report scope failed to load");
            ErrorMessage = ex.Message;
        }
        finally
        {
            if (generation == _loadGeneration) IsLoading = false;
        }
    }

    private string ReaderName(Guid userId) => _readers.FirstOrDefault(r => r.Id == userId)?.Name ?? "";

    /// <summary>
    /// Example: a session of a loaded list with SectionIndex 1 and no matching section option reads
    /// as the list title, then " · Section 2"; a list that is no longer loaded falls back to the
    /// session's snapshot title.
    /// </summary>
    private string ScopeText(SpellingSession s) =>
        (s.BookId is { } b && _booksById.TryGetValue(b, out var book) ? book.Title : s.BookTitleSnapshot ?? "")
        + (s.SectionIndex is { } i ? $" · {_sectionOptions.FirstOrDefault(o => o.SectionIndex == i)?.Name ?? $"Section {i + 1}"}" : "");

    private void FillSessions(IReadOnlyList<SpellingSession> sessions)
    {
        foreach (var s in sessions)
        {
            // A null overall mark shows "–" and the question emoji; otherwise the star and smile
            // thresholds are checked from the highest down, and anything below both gets the
            // flexed arm.
            var mark = s.OverallMark;
            SessionRows.Add(new SpellingSessionRow(s.Id, ModeLabel(s.Mode),
                (s.CompletedAt ?? s.StartedAt).ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture),
                mark is { } m ? SpellingMarkFormat.MarkAsPercent(m) : "–",
                mark switch { >= SpellingMarks.StarThreshold => "🌟", >= SpellingMarks.SmileThreshold => "🙂", null => "❔", _ => "💪" },
                ScopeText(s), IsAllReaders ? ReaderName(s.UserId) : ""));
            // Only the signed-in user's own sessions that still need a photo and belong to a list
            // are offered for photo upload, using the list's language or the chosen language.
            if (s.NeedsPhoto && s.BookId is { } bookId && s.UserId == _auth.CurrentUserId)
                AwaitingPhotos.Add(new AwaitingPhotoItem(s.Id, bookId, s.SectionIndex, s.Mode,
                    _booksById.GetValueOrDefault(bookId)?.Language ?? SelectedLanguageCode, ScopeText(s),
                    s.StartedAt.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture), _auth.CurrentAuthUserId));
        }
        HasSessionRows = SessionRows.Count > 0;
        HasAwaitingPhotos = AwaitingPhotos.Count > 0;
    }

    /// <summary>
    /// Submissions are grouped by exact word text, and each group's mark is the average of the word
    /// marks that exist. A group with no marks shows "–" and is not weak, because the lifted
    /// comparison of a null average is false.
    /// </summary>
    private void FillWords(IReadOnlyList<SpellingSubmission> submissions)
    {
        var rows = submissions
            .GroupBy(s => s.WordText)
            .Select(g =>
            {
                var marks = g.Select(s => SpellingMarkFormat.WordMark(
                    new SpellingMarks.SpellingWordOutcome(s.IsCorrect, s.CorrectnessMark, s.ParentOverrideMark))).OfType<double>().ToList();
                var average = marks.Count == 0 ? (double?)null : marks.Average();
                return new SpellingReportWordRow(g.Key, $"{g.Count()} {(g.Count() == 1 ? "try" : "tries")}",
                    average is { } a ? SpellingMarkFormat.MarkAsPercent(a) : "–", average < SpellingMarks.SmileThreshold);
            })
            .OrderBy(r => r.IsWeak ? 0 : 1).ThenBy(r => r.WordText)
            .ToList();
        foreach (var row in rows) ListWordRows.Add(row);
        foreach (var row in rows.Where(r => r.IsWeak)) MasteryRows.Add(row);
        HasListWords = ListWordRows.Count > 0;
        HasMasteryRows = MasteryRows.Count > 0;
    }

    private void FillTotals(IReadOnlyList<SpellingSession> sessions)
    {
        // Sessions without an overall mark are left out of the average, best and trend, but still
        // count as sessions and practice days.
        var marks = sessions.Select(s => s.OverallMark).OfType<double>().ToList();
        var average = marks.Count == 0 ? "–" : SpellingMarkFormat.MarkAsPercent(marks.Average());
        ListSessionsText = $"{sessions.Count} session{(sessions.Count == 1 ? "" : "s")}";
        ListAvgText = average;
        ListBestText = marks.Count == 0 ? "–" : SpellingMarkFormat.MarkAsPercent(marks.Max());
        SetAvgText = average;
        HasSetData = marks.Count > 0;
        // Each session counts on its local calendar day, and several sessions on one day count
        // once.
        var days = sessions.Select(s => DateOnly.FromDateTime((s.CompletedAt ?? s.StartedAt).LocalDateTime)).Distinct().Order().ToList();
        int longest = 0, run = 0;
        for (var i = 0; i < days.Count; i++)
        {
            // Example: days 3, 4, 5 and 8 give runs 1, 2, 3 and 1, so the longest run is 3.
            run = i > 0 && days[i].DayNumber == days[i - 1].DayNumber + 1 ? run + 1 : 1;
            longest = Math.Max(longest, run);
        }
        // The all-time figures repeat the figures for the current scope.
        AllTimeSessionsText = ListSessionsText;
        AllTimeAvgText = average;
        PracticeDaysText = $"{days.Count} practice day{(days.Count == 1 ? "" : "s")}";
        LongestStreakText = $"Longest run: {longest} day{(longest == 1 ? "" : "s")}";
        // With fewer than two marks this method sets no trend.
        if (marks.Count >= 2)
        {
            // Example: with five marks, half is 2, so the two newest are averaged against the
            // three older ones, and a difference of more than 5 either way counts as a change.
            var half = marks.Count / 2;
            // Sessions are newest first: compare the newer half with the older half.
            var delta = marks.Take(half).Average() - marks.Skip(half).Average();
            (TrendGlyph, TrendText) = delta switch
            {
                > 5 => ("↑", "Marks are going up."),
                < -5 => ("↓", "Marks have dipped lately."),
                _ => ("→", "Marks are steady."),
            };
        }
        // A session with no section counts as section 0 in the per-mode totals.
        FillModeTotals(sessions.Select(s => new SpellingSessionFact(s.Mode, s.CompletedAt, s.OverallMark, s.BookId,
            s.SectionIndex ?? 0, s.WordsCorrect, s.WordsTotal)).ToList());
    }

    // ---- School test result ----------------------------------------------

    /// <summary>The reader a school test is kept for: the picked one; with all readers shown, nobody for a reviewer who
    /// can pick one, else the signed-in reader (a reviewer with no other reader to pick is that reader).</summary>
    private Guid? SchoolReaderId => IsAllReaders ? (CanPickReader ? null : _auth.CurrentUserId) : SelectedReader!.Id;

    /// <summary>
    /// The school test needs the repository, a list, a section with an index and a resolved reader;
    /// without any of them the panel stays hidden and nothing is read.
    /// </summary>
    private async Task LoadSchoolResultAsync()
    {
        ClearSchoolTest();
        ShowSchoolTest = _schoolResults is not null && SelectedSet is not null && SelectedSection?.SectionIndex is not null
                         && SchoolReaderId is not null;
        CanEditSchoolTest = ShowSchoolTest;
        if (!ShowSchoolTest) return;
        // The form fields are filled from the stored result below, and their change handlers would
        // otherwise mark the form dirty; the finally block leaves it clean.
        _suppressSchoolDirty = true;
        try
        {
            _schoolResult = await _schoolResults!.GetAsync(SchoolReaderId!.Value, SelectedSet!.BookId, SelectedSection!.SectionIndex!.Value);
            if (_schoolResult is { } result)
            {
                HasSchoolResult = true;
                SchoolMarkAwardedText = result.MarksAwarded.ToString(CultureInfo.CurrentCulture);
                SchoolMarkTotalText = result.MarksTotal.ToString(CultureInfo.CurrentCulture);
                // The stored date becomes local midnight of that day, because a DateTime of
                // unspecified kind takes the local offset.
                SchoolTestDate = new DateTimeOffset(result.TestDate.ToDateTime(TimeOnly.MinValue));
                SchoolTestNotes = result.Notes ?? "";
                RecomputeSchoolScore();
                // The photo list is preferred; if it is empty, the single stored path is used,
                // else there are no photos.
                foreach (var path in result.PhotoBlobPaths.Count > 0 ? result.PhotoBlobPaths : result.PhotoBlobPath is { } p ? [p] : [])
                {
                    var photo = new SchoolTestPhotoVm();
                    photo.Promote(path);
                    SchoolPhotos.Add(photo);
                }
                RefreshSchoolPhotoFlags();
                FillSchoolWordRows(await _schoolResults.GetWordsAsync(result.Id));
                await LoadSchoolThumbnailsAsync();
            }
        }
        finally
        {
            _suppressSchoolDirty = false;
            _schoolDirty = false;
        }
    }

    /// <summary>
    /// Only photos saved to a blob get a URL, fetched one after another; pending photos keep their
    /// own image.
    /// </summary>
    private async Task LoadSchoolThumbnailsAsync()
    {
        if (_schoolResults is null) return;
        foreach (var photo in SchoolPhotos.Where(p => p.BlobPath is not null))
            photo.Thumbnail = await _schoolResults.GetPhotoUrlAsync(photo.BlobPath!);
    }

    partial void OnSchoolMarkAwardedTextChanged(string value) { RecomputeSchoolScore(); MarkSchoolDirty(); }

    partial void OnSchoolMarkTotalTextChanged(string value) { RecomputeSchoolScore(); MarkSchoolDirty(); }

    partial void OnSchoolTestDateChanged(DateTimeOffset value) => MarkSchoolDirty();

    partial void OnSchoolTestNotesChanged(string value) => MarkSchoolDirty();

    private static (string Pct, string? Error) ComputeSchoolScore(string awarded, string total)
    {
        // Both fields blank is not an error and gives no score; one blank field fails to parse and
        // gives the numbers error.
        if (string.IsNullOrWhiteSpace(awarded) && string.IsNullOrWhiteSpace(total)) return ("", null);
        if (!decimal.TryParse(awarded, NumberStyles.Number, CultureInfo.CurrentCulture, out var a)
            || !decimal.TryParse(total, NumberStyles.Number, CultureInfo.CurrentCulture, out var t))
            return ("", "Enter the marks as numbers.");
        // Example: 18 of 20 passes and gives 90 percent; 21 of 20, a negative mark or a total of 0
        // gives the range error.
        if (t <= 0 || a < 0 || a > t) return ("", "The marks awarded must be between 0 and the total.");
        return (SpellingMarkFormat.MarkAsPercent((double)(a / t * 100)), null);
    }

    private async Task SchoolAutoSaveAsync(CancellationToken ct)
    {
        try
        {
            // A cancelled wait ends here quietly without saving, so only an edit followed by two
            // seconds without cancellation saves.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            // Saves only changed forms that have a valid score; a blank or erroneous form is left
            // for the user.
            if (_schoolDirty && SchoolMarkError is null && !string.IsNullOrEmpty(SchoolScorePctText))
            {
                await SaveSchoolResultAsync();
                SchoolAutoSaveText = "Saved";
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Reads the marked school test from a photo (camera, webcam or a file: an image or a PDF).</summary>
    [RelayCommand]
    private async Task ReadSchoolPhotoAsync(string source)
    {
        if (!ShowSchoolTest) return;
        IsReadingSchoolPhoto = true;
        SchoolPhotoNotice = null;
        try
        {
            var images = new List<byte[]>();
            // Source is "camera", "webcam" or "file". Any other value, an unsupported device or a
            // cancelled capture leaves the image list empty, and the method returns.
            if (source == "camera" && _schoolImageCapture is { IsSupported: true } && await _schoolImageCapture.CaptureAsync() is { } shot)
                images.Add(await File.ReadAllBytesAsync(shot));
            else if (source == "webcam" && _schoolWebcam is { IsSupported: true } && await _schoolWebcam.CaptureAsync() is { } cam)
                images.Add(await File.ReadAllBytesAsync(cam));
            else if (source == "file" && _schoolFilePicker is not null)
                foreach (var path in await _schoolFilePicker.PickFilesAsync([".png", ".jpg", ".jpeg", ".heic", ".webp", ".bmp", ".pdf"]) ?? [])
                    if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) && _schoolPdfImport is not null)
                        images.AddRange((await _schoolPdfImport.ImportAsync(path, CancellationToken.None, SelectedBook?.Language ?? SelectedLanguageCode))
                            .Pages.Select(p => p.ImageData).OfType<byte[]>());
                    else
                        images.Add(await File.ReadAllBytesAsync(path));
            if (images.Count == 0) return;
            // New photos are only held as pending bytes here; SaveSchoolResultAsync uploads them.
            foreach (var bytes in images)
            {
                var photo = new SchoolTestPhotoVm();
                photo.ReplacePending(bytes);
                SchoolPhotos.Add(photo);
            }
            RefreshSchoolPhotoFlags();

            if (_schoolTestReader is { IsConfigured: true })
            {
                var cards = SelectedSection?.Cards ?? [];
                // The words to read are the section's cards in order, with fresh ids, so that the
                // reading can be matched against the list.
                var words = cards.Select((c, i) => new SpellingWord { Id = Guid.NewGuid(), Ordinal = i, WordText = c.Text, Pinyin = c.Pinyin }).ToList();
                var language = SelectedBook?.Language ?? SelectedLanguageCode;
                var reading = await _schoolTestReader.ReadAsync(language, images, words, CancellationToken.None);
                // Only values the reader returned overwrite the form; the assignments fire the
                // change handlers, which recompute the score and mark the form dirty.
                if (reading.MarksAwarded is { } awarded) SchoolMarkAwardedText = awarded.ToString(CultureInfo.CurrentCulture);
                if (reading.MarksTotal is { } total) SchoolMarkTotalText = total.ToString(CultureInfo.CurrentCulture);
                if (!string.IsNullOrWhiteSpace(reading.Notes)) SchoolTestNotes = reading.Notes;
                // A new reading replaces any earlier unsaved word results.
                _pendingSchoolWords.Clear();
                foreach (var w in reading.Words)
                    _pendingSchoolWords.Add(new SchoolSpellingResultWord
                    {
                        Id = Guid.NewGuid(),
                        Ordinal = w.Ordinal,
                        WordText = w.Ordinal >= 1 && w.Ordinal <= words.Count ? words[w.Ordinal - 1].WordText : w.Transcription,
                        IsCorrect = w.IsCorrect,
                        Transcription = w.Transcription,
                        NeedsParentReview = w.NeedsParentReview,
                        CreatedAt = DateTimeOffset.UtcNow,
                    });
                FillSchoolWordRows(_pendingSchoolWords);
                SchoolPhotoNotice = reading.MarksAwarded is null ? "The mark could not be read: please type it in." : "Read from the photo: check the marks, then save.";
            }
            // The form is marked dirty even when no reader is configured, because the added photos
            // are unsaved changes.
            MarkSchoolDirty();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the school test photo failed");
            SchoolPhotoNotice = "The photo could not be read.";
        }
        finally
        {
            IsReadingSchoolPhoto = false;
        }
    }

    [RelayCommand]
    private async Task SaveSchoolResultAsync()
    {
        // The same conditions that show the panel are checked again, since the command can run
        // after the selection changed.
        if (_schoolResults is null || SchoolReaderId is not { } readerId || SelectedSet is not { } set
            || SelectedSection?.SectionIndex is not { } section) return;
        RecomputeSchoolScore();
        if (SchoolMarkError is not null
            || !decimal.TryParse(SchoolMarkAwardedText, NumberStyles.Number, CultureInfo.CurrentCulture, out var awarded)
            || !decimal.TryParse(SchoolMarkTotalText, NumberStyles.Number, CultureInfo.CurrentCulture, out var total))
        {
            // An existing error message is kept; the generic one is shown only when there is none.
            SchoolMarkError ??= "Enter the marks before saving.";
            return;
        }
        IsSavingSchoolResult = true;
        try
        {
            // A loaded result is updated in place and keeps its id and recorder; otherwise a new
            // one is made for this reader, list and section.
            var result = _schoolResult ?? new SchoolSpellingResult { Id = Guid.NewGuid(), ReaderId = readerId, BookId = set.BookId, SectionIndex = section, RecordedBy = _auth.CurrentUserId };
            result.TestDate = DateOnly.FromDateTime(SchoolTestDate.LocalDateTime);
            result.MarksAwarded = awarded;
            result.MarksTotal = total;
            result.ScorePct = (double)(awarded / total * 100);
            result.Notes = SchoolTestNotes;
            // The first save gives the result its stored id, which the photo uploads below need.
            result = await _schoolResults.SaveAsync(result);
            var authId = _readerAuthIds.GetValueOrDefault(readerId, _auth.CurrentAuthUserId ?? Guid.Empty);
            // Each pending photo is uploaded under the reader's auth id, falling back to the
            // signed-in user's, and is then promoted to its blob path.
            foreach (var photo in SchoolPhotos.Where(p => p.IsPending && p.PendingBytes is not null).ToList())
                photo.Promote(await _schoolResults.UploadPhotoForReaderAsync(authId, result.Id, photo.PendingBytes!));
            var paths = SchoolPhotos.Select(p => p.BlobPath).OfType<string>().ToList();
            // A second save runs only when the photo list changed; the single-path field mirrors
            // the first photo.
            if (!paths.SequenceEqual(result.PhotoBlobPaths))
            {
                result.PhotoBlobPaths = paths;
                result.PhotoBlobPath = paths.FirstOrDefault();
                result = await _schoolResults.SaveAsync(result);
            }
            // Word results are written only when a reading produced them, replacing the stored
            // words for this result.
            if (_pendingSchoolWords.Count > 0)
            {
                foreach (var w in _pendingSchoolWords) w.ResultId = result.Id;
                await _schoolResults.ReplaceWordsAsync(result.Id, _pendingSchoolWords.ToList());
                _pendingSchoolWords.Clear();
            }
            // Removed photos are deleted from storage only after the result no longer lists them.
            if (_schoolPhotosToDelete.Count > 0)
            {
                await _schoolResults.TryDeletePhotosAsync(_schoolPhotosToDelete.ToList());
                _schoolPhotosToDelete.Clear();
            }
            _schoolResult = result;
            _schoolDirty = false;
            HasSchoolResult = true;
            RefreshSchoolPhotoFlags();
            await LoadSchoolThumbnailsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving the school test result failed");
            SchoolMarkError = ex.Message;
        }
        finally
        {
            IsSavingSchoolResult = false;
        }
    }

    [RelayCommand]
    private async Task DeleteSchoolResultAsync()
    {
        // Does nothing when no result has been saved yet.
        if (_schoolResults is null || _schoolResult is not { } result) return;
        try
        {
            await _schoolResults.DeleteAsync(result.Id);
            // Both the listed photos and those queued for deletion are removed once the record is
            // gone; if deleting the record throws, no photos are touched.
            var paths = SchoolPhotos.Select(p => p.BlobPath).OfType<string>().Concat(_schoolPhotosToDelete).ToList();
            if (paths.Count > 0) await _schoolResults.TryDeletePhotosAsync(paths);
            _schoolPhotosToDelete.Clear();
            ClearSchoolTest();
            // The panel stays open and editable, so a new result can be entered for the same
            // section.
            ShowSchoolTest = CanEditSchoolTest = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Deleting the school test result failed");
            SchoolMarkError = ex.Message;
        }
    }

    /// <summary>Opens the first saved photo of the school test in the system viewer.</summary>
    [RelayCommand]
    private async Task OpenSchoolPhotoAsync()
    {
        // Pending photos have no blob path, so only saved ones can be opened.
        if (_schoolResults is null || SchoolPhotos.FirstOrDefault(p => p.BlobPath is not null) is not { } photo) return;
        var url = await _schoolResults.GetPhotoUrlAsync(photo.BlobPath!);
        await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
    }

    /// <summary>Removes the last photo of the school test.</summary>
    public IRelayCommand RemoveSchoolPhotoCommand => field ??= new RelayCommand(() =>
    {
        if (SchoolPhotos.LastOrDefault() is { } photo) RemoveSchoolPhoto(photo);
    });

    /// <summary>What the session report page needs to open one of the listed sessions.</summary>
    public async Task<SpellingSessionReportRequest?> BuildSessionReportRequestAsync(SpellingSessionRow row)
    {
        // The query uses the current reader and list but not the section; null comes back when the
        // session is no longer found.
        var sessions = await _sessions.QueryAsync(IsAllReaders ? null : SelectedReader!.Id, SelectedSet?.BookId);
        if (sessions.FirstOrDefault(s => s.Id == row.SessionId) is not { } s) return null;
        var book = s.BookId is { } b ? _booksById.GetValueOrDefault(b) : null;
        return new SpellingSessionReportRequest(s.Id, s.BookId, s.SectionIndex, s.Mode, ReaderName(s.UserId),
            book?.Title ?? s.BookTitleSnapshot, ScopeText(s), book?.Language ?? SelectedLanguageCode, s.CompletedAt,
            s.OverallMark, s.WordsTotal, s.WordsCorrect, s.AnalysedAt, s.AnalysisAppVersion, s.UserId,
            CanEdit: _isReviewer || s.UserId == _auth.CurrentUserId);
    }
}
