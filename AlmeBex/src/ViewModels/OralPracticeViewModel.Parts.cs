using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Oral;

namespace AlmeBex.ViewModels;

/// <summary>The page's helpers: UI-thread setters, page loading, the clocks, the tutor calls.</summary>
public partial class OralPracticeViewModel
{
    private readonly UiThread MainThread = new(DispatcherQueue.GetForCurrentThread());

    /// <summary>Runs <paramref name="set"/> on the UI thread (at once when already there).</summary>
    private void SafeSet(Action set) => _ = MainThread.InvokeOnMainThreadAsync(set);

    private void ShowMessage(string message) => SafeSet(() => SpeechNotice = message);

    partial void OnSelectedRungChanged(OralPracticeViewModel.RungOption? value) => _rung = value?.Rung ?? OralRung.Picture;

    /// <summary>The selected reading's pages that have text to talk about.</summary>
    private async Task LoadPagesAsync(Book book)
    {
        try
        {
            var pages = await _pages.GetForBookAsync(book.Id);
            SafeSet(() =>
            {
                PageOptions.Clear();
                foreach (var page in pages.Where(p => !p.Skipped && CanDiscuss(p)).OrderBy(p => p.PageNumber))
                {
                    PageOptions.Add(new PageOption(page));
                }

                SelectedPage = PageOptions.FirstOrDefault();
                if (PageOptions.Count == 0) ErrorMessage = OralMessages.NoPagesYet;
            });
        }
        catch (Exception ex)
        {
            SafeSet(() => ReportError(ex));
        }
    }

    /// <summary>Sets the reading the tutor talks about, its voice, and shows the passage with the clock running.</summary>
    private async Task PrepareSpeakingPracticeAsync(Book book, Page page)
    {
        _pageText = page.ReferenceText;
        _targetLanguage = string.IsNullOrWhiteSpace(book.Language) ? "zh" : book.Language;
        await LoadVoiceAsync();
        SafeSet(() =>
        {
            BeginReadAloud(book, page);
            StartAnswerClock();
        });
    }

    private Task PrepareTeachTheTutorAsync(Book book, Page page) => PrepareSpeakingPracticeAsync(book, page);

    private void StopReadAloud()
    {
        _readCapture?.Cancel();
        _readCapture = null;
        SafeSet(() => IsReadCapturing = false);
    }

    /// <summary>The total time on this reading, h:mm:ss, once a second.</summary>
    private async Task StartReadClockAsync(DateTimeOffset startedAt, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var elapsed = DateTimeOffset.UtcNow - startedAt;
            SafeSet(() => ReadClockText = elapsed.ToString(@"h\:mm\:ss"));
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>How long this answer has taken, m:ss, once a second, then the answer's time limit when known.</summary>
    private async Task StartClockAsync(DateTimeOffset startedAt, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var elapsed = DateTimeOffset.UtcNow - startedAt;
            SafeSet(() => AnswerClockText = $"{elapsed:m\\:ss} / {_answerLimit}");
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>The rung labels are not translated, so no language changes them.</summary>
    private static bool WouldChangeRungLabels(string language) => false;

    /// <summary>The answer's time limit (m:ss) shown after the answer clock; empty until a page's audio gives one.</summary>
    private string _answerLimit = string.Empty;

    private readonly AlmeBex.Core.CloudBackend.Enrichment.ILlmTextService? _llm;

    /// <summary>Shows the length of the page's audio at <paramref name="audioPath"/> as the answer's time limit.</summary>
    private Task ShowAnswerDurationAsync(string audioPath, double seconds)
    {
        _logger.LogDebug("Answer duration {Seconds}s from {AudioPath}", seconds, audioPath);
        return MainThread.InvokeOnMainThreadAsync(() => _answerLimit = TimeSpan.FromSeconds(seconds).ToString(@"m\:ss"));
    }

    /// <summary>
    /// One tutor turn about the reading, through the hosted assistant (mode "oral"): the reply, its
    /// sentences, the question it ends on (the nudge) and its English through the translation function.
    /// </summary>
    private async Task<OralTurnReply> SendOralTurnAsync(string message, string? conversationId, string? pageText, OralRung rung,
        string? native, IReadOnlyList<string>? attachmentIds = null)
    {
        var prompt = $"[{rung} · reading: {pageText} · help language: {native}]\n{message}";
        var reply = await _assistant.SendAsync(conversationId ?? string.Empty, prompt, Mode, attachmentIds: attachmentIds);
        var sentences = AlmeBex.Core.Recording.PageRecording.SplitSentences(reply.Reply).Select(t => t.Trim()).ToList();
        string? english = null;
        try
        {
            if (_llm is not null && reply.Reply.Length > 0)
                english = (await _llm.TranslatePageAsync(reply.Reply, wantPinyin: false, wantEnglish: true, "en", null, CancellationToken.None)).English;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No English for the tutor's reply.");
        }
        return new OralTurnReply(reply.ConversationId, reply.Reply,
            sentences.Count > 1 ? sentences : null,
            sentences.LastOrDefault(t => t.EndsWith('?') || t.EndsWith('？')),
            english);
    }

    private sealed record OralTurnReply(string ConversationId, string Message,
        IReadOnlyList<string>? Visualization = null, string? NudgeText = null, string? EnglishText = null);

    /// <summary>Opens the saved record of a conversation about this reading; null when it could not be made.</summary>
    private async Task<Guid?> BeginSessionAsync(Book book, Page page)
    {
        if (_auth.CurrentUser is not { } user) return null;
        try
        {
            return await _oral.StartAsync(new OralSession
            {
                UserId = user.Id,
                FamilyId = user.FamilyId,
                BookId = book.Id,
                BookTitleSnapshot = book.Title,
                PageNumber = page.PageNumber,
                Language = _targetLanguage,
                Rung = _rung,
                LevelLabel = SelectedRung?.Label,
                GlossLanguage = _language?.EffectiveTag,
                StartedAt = DateTimeOffset.UtcNow,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The oral session could not be started; the conversation goes on unsaved.");
            return null;
        }
    }

    /// <summary>Saves one exchange: the learner's answer, then the tutor's reply.</summary>
    private async Task SaveTurnsAsync(int turnIndex, string answer, string reply)
    {
        if (_sessionId is not Guid sessionId) return;
        try
        {
            await _oral.AddTurnAsync(new OralTurn { SessionId = sessionId, TurnIndex = turnIndex * 2, Speaker = "learner", Text = answer });
            await _oral.AddTurnAsync(new OralTurn { SessionId = sessionId, TurnIndex = turnIndex * 2 + 1, Speaker = "jas", Text = reply });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving oral turn {TurnIndex} failed.", turnIndex);
        }
    }

    /// <summary>Closes the conversation under way: marks it completed with its conversation id, or
    /// drops the record when no turn was taken; then refreshes the history.</summary>
    private async Task EndSessionAsync()
    {
        if (_sessionId is not Guid sessionId) return;
        var conversationId = _conversationId;
        _sessionId = null;
        try
        {
            if (conversationId is null) await _oral.DeleteAsync(sessionId);
            else await _oral.UpdateSessionAsync(sessionId, conversationId, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Closing oral session {SessionId} failed.", sessionId);
        }
        await LoadHistoryAsync();
    }

    /// <summary>Feedback on the learner's answer from the oral feedback service: correct when every area is at the rung or above.</summary>
    private async Task<(string? Verdict, bool Heard, bool Correct)> ScoreReadAloudAsync(string answer, OralRung rung)
    {
        if (_feedback is null) return (null, false, false);
        var turns = Turns.Select(t => (true, t.Text)).Append((false, answer)).ToList();
        var result = await _feedback.GetFeedbackAsync(new OralFeedbackRequest(
            _targetLanguage ?? "zh", _language?.EffectiveTag ?? "en", rung, rung.ToString(), _pageText ?? string.Empty, false, turns));
        if (!result.Available || result.Items.Count == 0) return (null, result.Available, false);
        var verdict = string.Join("\n", result.Items.Select(i => $"{i.Area}: {i.Evidence}"));
        return (verdict, true, result.Items.All(i => i.Band is not OralBand.BelowRung));
    }

    /// <summary>The voice-language family of a code: Chinese (zh, zh-CN, cmn...) is Mandarin.</summary>
    private static string TutorVoiceCode(string? code)
    {
        var primary = (code ?? "zh").Split('-', '_')[0].ToLowerInvariant();
        return primary is "zh" or "cmn" ? "cmn" : primary;
    }

    private OralSessionReportRequest ReportRequestFor(OralSession session) =>
        new(session.Id, session.UserId, _auth.CurrentUser?.DisplayName ?? string.Empty, session.BookTitleSnapshot ?? string.Empty);

    /// <summary>Posts work to the page's dispatcher.</summary>
    private sealed class UiThread(DispatcherQueue? queue)
    {
        public Task InvokeOnMainThreadAsync(Action action)
        {
            if (queue is null || queue.HasThreadAccess)
            {
                action();
                return Task.CompletedTask;
            }

            var done = new TaskCompletionSource();
            queue.TryEnqueue(() =>
            {
                try { action(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task;
        }

        public Task InvokeOnMainThreadAsync(Func<Task> action)
        {
            if (queue is null || queue.HasThreadAccess) return action();
            var done = new TaskCompletionSource();
            queue.TryEnqueue(async () =>
            {
                try { await action(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task;
        }
    }

    private static class OralMessages
    {
        public const string NoPagesYet = "No reading with text yet: add a book with its page text first.";
        public const string VoiceUnavailable = "The tutor's voice is not available on this device; the replies are shown as text.";

        public static string HolderNoSpeech(OralRung rung) => rung == OralRung.Read
            ? "Nothing was heard. Press Speak and read the text aloud."
            : "Nothing was heard. Press Speak and answer aloud.";
    }

    private static class OralVideoMessages
    {
        public const string DesktopRecordingUnavailable = "Recording needs a camera; pick a video file instead.";
        public const string Recorded = "Recorded video";
        public const string CameraDidNotOpen = "The camera did not open; pick a video file instead.";
        public const string VideoCouldNotSave = "The video could not be saved.";
        public const string VideoCouldNotRemove = "The video could not be removed.";
        public const string VideoCouldNotPlay = "The video could not be played.";
    }
}

/// <summary>The ladder's labels and groupings, on the rung enum.</summary>
internal static class OralRungLadder
{
    extension(OralRung)
    {
        public static string PictureLabel => "Talk about the picture";
        public static string ReadLabel => "Read and talk";
        public static string ListenLabel => "Listen and answer";
        public static string ExamLabel => "Exam practice";

        public static bool IsExam(OralRung? rung) => rung == OralRung.Exam;

        /// <summary>No rung of this ladder has the learner teach the tutor.</summary>
        public static bool IsTeachTheTutor(OralRung rung) => false;

        /// <summary>The rungs that are about the reading's own text.</summary>
        public static bool BelongsToReading(OralRung rung) => rung is OralRung.Read or OralRung.Listen or OralRung.Exam;
    }
}
