/*
 * Loads a lesson's words from the book's pages, then runs one of three rounds: writing with the
 * words shown, a timed dictation, or a say-it loop that speaks each word, records the reader and
 * queues the recording for scoring. The writing and dictation rounds end on the photo step, where
 * sheet photos are uploaded, assessed against the word list and saved as a session with one
 * submission per word, filling the result cards. The say round saves its own session from a
 * summary queued behind its scoring. Dictation and the say loop each hold their own cancellation
 * source, and a generation counter keeps a superseded dictation from moving the step. StopRun
 * tears down both loops and any speech before the page is left.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Services;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Text;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

// The play flow: load the lesson's words, run the dictation or the say-it round, take the sheet photos,
// have them marked, and save the session.
public sealed partial class SpellingPlayViewModel
{
    /// <summary>
    /// The rate handed to both speech paths, 1.0 being natural; PlaySpeed reads this field and
    /// writes through SayingSpeed, clamped to 0.25–1.75 in 0.25 steps.
    /// </summary>
    private double _sayingSpeed = 1.0;
    /// <summary>
    /// RecordSayingAsync waits this long unless its record token is cancelled first.
    /// </summary>
    private const int SayRecordSeconds = 4;

    /// <summary>Seconds one word takes at <paramref name="rate"/> (1.0 = natural); 0 for no rate.</summary>
    public static int AudioSecondsFor(double rate) => rate > 0 ? (int)Math.Round(1 / rate) : 0;

    /// <summary>Loads the request's words and lands on its mode's intro.</summary>
    public async Task InitializeAsync(SpellingPlayRequest request)
    {
        // Kept so CurrentMode, the photo submit and the say summary can read it; picking another
        // mode calls back in here with a copy of this request.
        _request = request;
        IsBusy = true;
        ErrorMessage = null;
        LessonTitle = request.LessonLabel ?? "";
        // Write mode gets a fixed heading, the other modes reuse the lesson label.
        ModeHeading = request.Mode == SpellingMode.Write ? "Practise the words" : LessonTitle;
        // Only filled when no option is chosen yet, so a restart in another mode keeps the
        // reader's choice.
        SelectedRepetitionOption ??= RepetitionOptions[0];
        // A pause already set survives a restart; a zero or negative pause becomes 8 seconds.
        PauseSeconds = PauseSeconds > 0 ? PauseSeconds : 8;
        try
        {
            // Pages are joined in page order, one line each, and parsed as one text, so a list
            // running over several pages is parsed whole.
            var pages = await _pages.GetForBookAsync(request.BookId);
            var sections = ListText.Parse(string.Join("\n",
                pages.Where(p => !p.Skipped).OrderBy(p => p.PageNumber).Select(p => p.ReferenceText)));
            // When no section has the requested index, every section's cards are used; e.g.
            // SectionIndex 3 with only sections 0 and 1 plays all their cards.
            var cards = sections.FirstOrDefault(s => s.Index == request.SectionIndex)?.Cards
                ?? sections.SelectMany(s => s.Cards).ToList();
            // Skipped keys are looked up only with both the service and a signed-in reader;
            // otherwise the empty set filters nothing.
            var skipped = _skipped is not null && _auth?.CurrentUserId is { } readerId
                ? await _skipped.GetSkippedKeysAsync(readerId, request.BookId)
                : new HashSet<string>();
            // Cards are dropped by exact text match, and ordinals are counted after that, so they
            // run 0..n-1 without gaps; the fresh Ids are what SubmitPhotosAsync matches verdicts
            // back by.
            _words = cards.Where(c => !skipped.Contains(c.Text))
                .Select((c, i) => new SpellingWord { Id = Guid.NewGuid(), Ordinal = i, WordText = c.Text, Pinyin = c.Pinyin, English = c.English })
                .ToList();
            // The bound Words collection is rebuilt from _words; a word shows pinyin only when it
            // has some, and its translation only when ShowTranslation is on and the English is not
            // blank.
            Words.Clear();
            foreach (var w in _words)
                Words.Add(new SpellingHubWord(w.WordText, w.Pinyin, !string.IsNullOrWhiteSpace(w.Pinyin),
                    w.English, ShowTranslation && !string.IsNullOrWhiteSpace(w.English)));
            ApplyPinyinFadeToWords();
            // Voices are picked before any step is shown, so the first word spoken already uses
            // them.
            await ResolveVoicesAsync(request.Language);

            // Skipping can empty a list that had cards; the play is blocked then rather than
            // started with nothing.
            if (_words.Count == 0)
            {
                BlockedText = "This list has no words to practise.";
                Step = SpellingPlayStep.Blocked;
            }
            else if (request.OpenPhotoPicker)
            {
                // OpenPhotoPicker jumps past every round straight to the sheet photo.
                Step = SpellingPlayStep.SessionPhoto;
                EnterPhotoCapture();
            }
            else
            {
                Step = request.Mode switch
                {
                    SpellingMode.Test => SpellingPlayStep.TestIntro,
                    SpellingMode.SayRepeat => SpellingPlayStep.SayRepeatIntroPick,
                    _ => SpellingPlayStep.IntroPick,
                };
                UpdateWriteInstruction();
            }
        }
        catch (Exception ex)
        {
            // Any load failure blocks the play; the exception text surfaces through
            // ListIntroductionMarkdown.
            _logger.LogWarning(ex, "Spelling play failed to load {BookId}", request.BookId);
            ErrorMessage = ex.Message;
            BlockedText = "The words could not be loaded.";
            Step = SpellingPlayStep.Blocked;
        }
        finally
        {
            IsBusy = false;
            // Runs on failure too, so the blocked panes are read again.
            NotifyLayout();
        }
    }

    /// <summary>
    /// The first matching voice wins; e.g. language "zh" matches "zh-CN" case-insensitively, while
    /// an empty language matches none and falls back to every voice.
    /// </summary>
    private async Task ResolveVoicesAsync(string language)
    {
        if (_tts is not { IsSupported: true }) return;
        var voices = await _tts.GetVoicesAsync();
        var matching = voices.Where(v => language.Length > 0 && v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase)).ToList();
        _spellingVoices = matching.Count > 0 ? matching : voices;
        // With no voices at all this stays null and SpeakWordAsync falls through to the speaker.
        _resolvedVoiceId = _spellingVoices.FirstOrDefault()?.Id;
        _resolvedVoiceLanguage = _spellingVoices.FirstOrDefault()?.Language;
    }

    private async Task SpeakWordAsync(string text, CancellationToken ct)
    {
        // Text-to-speech needs a resolved voice; the speaker is handed whatever voice id there is,
        // possibly null, and with neither available nothing is said and callers carry on.
        if (_tts is { IsSupported: true } && _resolvedVoiceId is { } voice)
            await _tts.SpeakAsync(text, voice, _sayingSpeed, ct);
        else if (_speaker is { HasSpeech: true })
            await _speaker.SpeakAsync(text, _resolvedVoiceId, _sayingSpeed, ct);
    }

    // ----- Write (practise with the words shown) -----

    [RelayCommand]
    private void StartWrite() => Step = SpellingPlayStep.IntroPractice;

    /// <summary>The words are written: on to the sheet photo.</summary>
    [RelayCommand]
    private void DoneWriting()
    {
        Step = SpellingPlayStep.SessionPhoto;
        EnterPhotoCapture();
    }

    // ----- Take the Test -----

    [RelayCommand]
    private void StartTest()
    {
        // The step moves first so the dictation panes are on screen while the first word is read.
        Step = SpellingPlayStep.Dictation;
        RunDictationFrom(0);
    }

    /// <summary>Reads each word from <paramref name="index"/> on, <see cref="RepeatWordCount"/> times, then waits
    /// <see cref="PauseSeconds"/> for it to be written.</summary>
    private async Task DictateAsync(int index)
    {
        // Cancelling the previous run before starting stops two readings overlapping.
        _dictCts?.Cancel();
        var cts = _dictCts = new CancellationTokenSource();
        // Each run takes a new generation; only the latest run may set DictationFade or clear
        // IsDictationPlaying, so an older run ending late changes nothing.
        var generation = ++_dictGeneration;
        IsDictationPaused = false;
        IsDictationAllRead = false;
        RunOnUi(() => IsDictationPlaying = true);
        try
        {
            // A negative start reads from the first word; a start at or past the end reads nothing
            // and goes straight to DictationFade.
            for (var i = Math.Max(0, index); i < _words.Count; i++)
            {
                _dictIndex = i;
                DictationProgressText = $"Word {i + 1} of {_words.Count}";
                // Read again on each pass, at least once; e.g. a count of 2 with an 8 s pause
                // takes per word: speak, 1 s, speak, 1 s, then 8 s.
                for (var r = 0; r < Math.Max(1, (int)RepeatWordCount); r++)
                {
                    await SpeakWordAsync(_words[i].WordText, cts.Token);
                    await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
                }
                // The writing pause is never under one second.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, PauseSeconds)), cts.Token);
            }
            // Not reached after cancellation, which leaves through the swallowed
            // OperationCanceledException.
            if (generation == _dictGeneration)
            {
                IsDictationAllRead = true;
                Step = SpellingPlayStep.DictationFade;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dictation stopped");
            ErrorMessage = ex.Message;
        }
        finally
        {
            if (generation == _dictGeneration) RunOnUi(() => IsDictationPlaying = false);
        }
    }

    /// <summary>Ends the dictation and asks for the sheet photo.</summary>
    private void FinishTest()
    {
        // The reading is cancelled first so its loop stops before the step moves to the photo.
        CancelDictation();
        Step = SpellingPlayStep.SessionPhoto;
        EnterPhotoCapture();
    }

    // ----- Sheet photos -----

    private void NotifyPhotoCountChanged()
    {
        // PhotoCount is a layout source, so setting it refreshes the photo panes.
        PhotoCount = PendingPhotos.Count;
        PhotoCountText = $"{PendingPhotos.Count} of {MaxPhotos} photos";
    }

    /// <summary>Takes a photo of the sheet with the camera, else picks image files.</summary>
    [RelayCommand]
    private async Task AddPhotoAsync()
    {
        try
        {
            // The camera is tried first, then the webcam, then the file picker; a capture that
            // returns null falls through to the next source.
            IReadOnlyList<string> paths = [];
            if (_imageCapture is { IsSupported: true } && await _imageCapture.CaptureAsync() is { } shot)
                paths = [shot];
            else if (_webcam is { IsSupported: true } && await _webcam.CaptureAsync() is { } cam)
                paths = [cam];
            else if (_filePicker is not null)
                paths = await _filePicker.PickImagesAsync() ?? [];
            TrackPhotoCapture(_imageCapture is not null ? "camera" : "picker", paths.Count > 0 ? "captured" : "cancelled");
            // Only free slots are filled; e.g. MaxPhotos 3 with 2 pending and 4 picked adds only
            // the first.
            foreach (var path in paths.Take(MaxPhotos - PendingPhotos.Count))
                AddPhoto(await File.ReadAllBytesAsync(path));
        }
        catch (UnauthorizedAccessException ex)
        {
            // An access refusal is recorded as a denied camera rather than shown as an error.
            CameraAccessDenied = true;
            TrackPhotoCapture("camera", "denied", ex);
        }
        catch (Exception ex)
        {
            TrackPhotoCapture("camera", "failed", ex);
            ErrorMessage = ex.Message;
        }
    }

    public void RemovePhoto(PendingPhoto photo) => RemovePendingPhoto(PendingPhotos.IndexOf(photo));

    public void ReleasePreviewImage() => ReleasePreviews();

    /// <summary>
    /// The raw bytes are copied before both lists are cleared, then each is passed to AddPhoto
    /// again to rebuild its preview.
    /// </summary>
    public void RestorePreviewImage()
    {
        var photos = _photos.ToList();
        _photos.Clear();
        RunOnUi(() => PendingPhotos.Clear());
        foreach (var bytes in photos) AddPhoto(bytes);
    }

    /// <summary>Uploads the sheet photos, has them marked and saves the session with a submission per word.</summary>
    [RelayCommand]
    private async Task SubmitPhotosAsync()
    {
        // Nothing happens without a request or at least one photo.
        if (_request is not { } request || _photos.Count == 0) return;
        IsBusy = true;
        BusyMessage = "Marking the sheet…";
        ErrorMessage = null;
        try
        {
            // A snapshot, so photos added or removed during the awaits below do not change what is
            // uploaded and assessed.
            var photos = _photos.ToList();
            // The session is opened and every photo uploaded, its paths stored on the session,
            // before any marking.
            var session = await _sessions.StartSessionAsync(request.BookId, request.SectionIndex, request.Mode);
            var paths = new List<string>();
            foreach (var photo in photos)
                paths.Add(await _sessions.UploadSubmissionPhotoAsync(session.Id, photo));
            await _sessions.SetSheetPathsAsync(session.Id, paths);

            // In Write mode each word is written WriteRepetitions times, so the assessor is told
            // to expect that many; other modes expect one.
            var assessment = await _assessor.AssessAsync(request.Mode, request.Language, photos, _words,
                request.Mode == SpellingMode.Write ? WriteRepetitions : 1);
            var outcomes = new List<SpellingMarks.SpellingWordOutcome>();
            ResultCards.Clear();
            foreach (var word in _words)
            {
                var verdict = assessment.Words.FirstOrDefault(w => w.WordId == word.Id);
                // A word needs parent review when it has no verdict, was not found, or could not
                // be judged.
                var needsReview = verdict is not { Found: true, IsCorrect: not null };
                await _sessions.AddSubmissionAsync(new SpellingSubmission
                {
                    SessionId = session.Id,
                    WordText = word.WordText,
                    Kind = SpellingSubmissionKind.Handwriting,
                    BlobPath = paths[0],
                    IsCorrect = verdict?.IsCorrect,
                    CorrectnessMark = verdict?.CorrectnessMark,
                    Transcription = verdict?.Transcription,
                    Feedback = verdict?.Note,
                    NeedsParentReview = needsReview,
                    CreatedAt = DateTimeOffset.UtcNow,
                });
                // Outcomes are kept in word order so the overall mark and headline read them the
                // same way the cards are listed.
                var outcome = new SpellingMarks.SpellingWordOutcome(verdict?.IsCorrect, verdict?.CorrectnessMark, null);
                outcomes.Add(outcome);
                ResultCards.Add(ResultCardFor(word, verdict, outcome, needsReview));
            }
            // The mark from the word outcomes is preferred; the assessor's own overall mark is
            // used only when that gives none.
            var overall = SpellingMarkFormat.OverallMark(outcomes) ?? assessment.OverallMark;
            var correct = outcomes.Count(o => o.IsCorrect == true);
            await _sessions.CompleteSessionAsync(session.Id, overall, _words.Count, correct,
                needsPhoto: outcomes.All(o => o.IsCorrect is null));

            ResultsHeaderText = $"{correct} of {_words.Count} words right";
            OverallMarkText = overall is { } mark ? SpellingMarkFormat.MarkAsPercent(mark) : "–";
            // No mark shows the question emoji; otherwise the star and smile thresholds are
            // checked from the top down.
            OverallEmoji = overall switch { >= SpellingMarks.StarThreshold => "🌟", >= SpellingMarks.SmileThreshold => "🙂", null => "❔", _ => "💪" };
            OverallFeedback = assessment.Feedback;
            HeadlineText = SpellingMarkFormat.HeadlineComment(outcomes) ?? "";
            HasHeadline = HeadlineText.Length > 0;
            IsOverallFeedbackReportable = !string.IsNullOrWhiteSpace(assessment.Feedback);
            OverallFeedbackReportableText = assessment.Feedback;
            SubmittedPhotoUrls.Clear();
            foreach (var path in paths)
                SubmittedPhotoUrls.Add(await _sessions.GetSignedUrlAsync(path));
            HasSubmittedPhotos = SubmittedPhotoUrls.Count > 0;
            ApplyPinyinFadeToWords();
            // The step changes last, so the results screen opens with every text and card already
            // set.
            Step = SpellingPlayStep.Results;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Marking the spelling sheet failed");
            // On failure the step stays on the photo step with the photos kept, so the submit can
            // be tried again.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = null;
        }
    }

    private SpellingResultCard ResultCardFor(SpellingWord word, AlmeBex.Core.CloudBackend.Spelling.WordCorrectness? verdict,
        SpellingMarks.SpellingWordOutcome outcome, bool needsReview)
    {
        var mark = SpellingMarkFormat.WordMark(outcome);
        // Example: a found word judged wrong with mark m reads "Not quite · " and m as a percent;
        // without a mark it reads just "Not quite".
        var status = verdict is not { Found: true } ? "Not found on the sheet"
            : verdict.IsCorrect is null ? "Couldn't read it"
            : mark is { } m ? $"{(verdict.IsCorrect == true ? "Right" : "Not quite")} · {SpellingMarkFormat.MarkAsPercent(m)}"
            : verdict.IsCorrect == true ? "Right" : "Not quite";
        var notes = verdict is { Transcription.Length: > 0 } ? $"You wrote: {verdict.Transcription}" : "";
        return new SpellingResultCard(word.WordText, word.Pinyin, !string.IsNullOrWhiteSpace(word.Pinyin),
            verdict?.IsCorrect switch { true => "✅", false => "❌", null => "❔" }, status,
            notes, notes.Length > 0, verdict?.Note, !string.IsNullOrWhiteSpace(verdict?.Note), null, false, needsReview,
            ShowTranslation ? word.English : null, ShowTranslation && !string.IsNullOrWhiteSpace(word.English),
            IsCorrect: verdict?.IsCorrect, IsFound: verdict is { Found: true }, Reply: verdict?.Transcription);
    }

    // ----- Say the Word + Say I Say -----

    [RelayCommand]
    private void StartSayRepeat()
    {
        // The say round's chain exists once a round has started; before that there is nothing to cancel.
        if (_sayChainField is not null) CancelSayRepeat();
        // Every per-round list is emptied, each pending list under a lock on itself, before the
        // new chain exists.
        _sayIndex = 0;
        _sayCancelled = false;
        SayItemResults.Clear();
        lock (_sayPendingResults) _sayPendingResults.Clear();
        lock (_sayAlignments) _sayAlignments.Clear();
        // Each round gets its own chain; a failed score is logged and does not stop the chain.
        _sayChainField = new SequentialScoreChain(onItemFaulted: ex => _logger.LogWarning(ex, "Scoring a said word failed"));
        _sayStartedAt = DateTimeOffset.UtcNow;
        ShowCurrentSayWord();
        // The task is stored so ResumeSayRepeat can tell a loop is already running.
        _sayLoop = SayLoopAsync();
    }

    [RelayCommand]
    private void ResumeSayRepeat()
    {
        // Resuming starts nothing while a loop runs or when no word is left.
        if (_sayLoop is not null || CurrentSayWord is null) return;
        ShowCurrentSayWord();
        _sayLoop = SayLoopAsync();
    }

    /// <summary>Says each word, records the reader saying it back, and queues the recording for scoring.</summary>
    private async Task SayLoopAsync()
    {
        _sayPauseRequested = false;
        IsSayPaused = false;
        while (CurrentSayWord is { } word && !_sayCancelled)
        {
            // One source per word, kept in a field so pausing or cancelling can stop both the
            // speech and the recording.
            var speak = _saySpeakCts = new CancellationTokenSource();
            try
            {
                IsSaySpeaking = true;
                await SpeakWordAsync(word.WordText, speak.Token);
                IsSaySpeaking = false;
                UpdateSayCheckingText(_sayIndex);
                var path = await RecordSayingAsync(speak.Token);
                // A word with no recording is still queued, as a miss, so it counts in the
                // summary.
                if (path is null) EnqueueSayMiss(word);
                else EnqueueSayScore(word, path);
            }
            catch (OperationCanceledException)
            {
                // The index is not advanced, so a resumed loop starts again on the same word.
                IsSaySpeaking = IsSayRecording = false;
                // On a pause the loop is cleared so ResumeSayRepeat can start it again; any other
                // cancellation ends the round.
                if (_sayPauseRequested) { IsSayPaused = true; _sayLoop = null; return; }
                break;
            }
            _sayIndex++;
            ShowCurrentSayWord();
        }
        _sayLoop = null;
    }

    /// <summary>Records up to <see cref="SayRecordSeconds"/> seconds (less when Done is tapped); null when nothing could be recorded.</summary>
    private async Task<string?> RecordSayingAsync(CancellationToken ct)
    {
        if (!_audio.CanRecord) return null;
        // Linked so cancelling the word also ends the wait, while cancelling only this token ends
        // the recording early and keeps it.
        var record = _sayRecordCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await using var recording = await _audio.StartRecordingAsync(ct);
        IsSayRecording = true;
        try { await Task.Delay(TimeSpan.FromSeconds(SayRecordSeconds), record.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        finally { IsSayRecording = false; }
        // When the word itself was cancelled the recording is never stopped for a path; it is only
        // disposed.
        ct.ThrowIfCancellationRequested();
        return await recording.StopAsync(CancellationToken.None);
    }

    /// <summary>Once every queued word is scored, shows the run's summary and saves it as a session.</summary>
    private void QueueSayRepeatSummary()
    {
        // The step moves at once, while the summary waits behind every score already queued and is
        // then run on the UI thread.
        Step = SpellingPlayStep.SayRepeatDone;
        SayChain.Enqueue(item => RunOnUi(() => _ = ShowSayRepeatSummaryAsync()));
    }

    private async Task ShowSayRepeatSummaryAsync()
    {
        var results = SayItemResults.ToList();
        var correct = results.Count(r => r.IsCorrect);
        // The mark is the plain average of each word's AlignmentPct; with no results there is no
        // mark and the text shows a dash.
        double? mark = results.Count == 0 ? null : results.Average(r => r.AlignmentPct);
        SaySummaryEmoji = mark switch { >= SpellingMarks.StarThreshold => "🌟", >= SpellingMarks.SmileThreshold => "🙂", _ => "💪" };
        SaySummaryMarkText = mark is { } m ? SpellingMarkFormat.MarkAsPercent(m) : "–";
        SaySummaryCountText = $"{correct} of {results.Count} words said right";
        SaySummaryText = correct == results.Count ? "Every word said right!" : "Listen again to the words marked, then try once more.";
        Step = SpellingPlayStep.SayRepeatSummary;
        // The summary is shown even without a request; only saving it needs one.
        if (_request is not { } request) return;
        try
        {
            var session = await _sessions.StartSessionAsync(request.BookId, request.SectionIndex, SpellingMode.SayRepeat);
            foreach (var r in results)
                await _sessions.AddSubmissionAsync(new SpellingSubmission
                {
                    SessionId = session.Id,
                    WordText = r.Text,
                    Kind = SpellingSubmissionKind.Typed,
                    IsCorrect = r.IsCorrect,
                    CorrectnessMark = r.AlignmentPct,
                    Transcription = r.WhatYouSaid,
                    CreatedAt = DateTimeOffset.UtcNow,
                });
            await _sessions.CompleteSessionAsync(session.Id, mark, results.Count, correct);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the summary stays on screen.
            _logger.LogWarning(ex, "Saving the say-it session failed");
        }
    }

    // ----- Leaving -----

    [RelayCommand]
    private void Close()
    {
        // The run is stopped before the page hears CloseRequested.
        StopRun();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Discards the run under way and asks the page to close through <see cref="IsCloseRequested"/>.</summary>
    [RelayCommand]
    private void Cancel()
    {
        // Unlike Close, the practice is discarded first and the page is told through
        // IsCloseRequested instead of an event.
        CancelPractice();
        StopRun();
        IsCloseRequested = true;
    }

    /// <summary>True once the run was cancelled; the page goes back when it turns true.</summary>
    [ObservableProperty] private bool _isCloseRequested;

    /// <summary>Asks the student before the run is thrown away; true when they agree.</summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        // With no window to host the dialog, discarding goes ahead without asking.
        if (MainWindow.Instance?.Content?.XamlRoot is not { } root) return true;
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Discard this spelling run?",
            Content = "Anything not saved yet is lost.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Keep going",
            XamlRoot = root,
        };
        return await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
    }

    private void StopRun()
    {
        // Dictation and the say round are both stopped, then any speech, before OnLeaving runs.
        CancelDictation();
        _sayCancelled = true;
        if (_sayChainField is not null) CancelSayRepeat();
        StopSpeaking();
        OnLeaving();
    }

    /// <summary>
    /// Null reason and variant go out as empty strings, so both keys are always present.
    /// </summary>
    private void TrackWhere(string name, string? reason = null, string? variant = null) =>
        _telemetry?.TrackEvent(name, new Dictionary<string, string>
        {
            ["reason"] = reason ?? "",
            ["variant"] = variant ?? "",
        });

    private void TrackWhere(string name, string uatSurface, string uatRoute,
        UatActionSource uatActionSource = UatActionSource.Direct, (string Key, string? Value) uatContext = default,
        params (string Key, string? Value)[] properties)
    {
        if (_telemetry is null) return;
        var props = new Dictionary<string, string>
        {
            ["uat_surface"] = uatSurface,
            ["uat_route"] = uatRoute,
            ["uat_action_source"] = uatActionSource.ToString(),
        };
        // The context pair is added only when its key is set; a later property with the same key
        // replaces it.
        if (uatContext.Key is not null) props[uatContext.Key] = uatContext.Value ?? "";
        foreach (var (key, value) in properties) props[key] = value ?? "";
        _telemetry.TrackEvent(name, props);
    }
}

/// <summary>How an event's action came about, for the telemetry's walkthrough routes.</summary>
public enum UatActionSource
{
    Direct,
}

/// <summary>How a word's pinyin shows under the reader's pinyin setting.</summary>
public static class PinyinFade
{
    /// <summary>Faded: shown as a cue with a reveal pill (a mastered word under FadeMastered);
    /// Revealed: shown plainly; neither: hidden.</summary>
    public static (bool Faded, bool Revealed) StateFor(PinyinVisibility mode, IReadOnlySet<string>? mastered, string word) => mode switch
    {
        PinyinVisibility.Hidden => (false, false),
        PinyinVisibility.FadeMastered when mastered?.Contains(word) == true => (true, false),
        _ => (false, true),
    };
}
