/*
 * Supplies the helper types behind the reading view model: scoring a transcript against a page's
 * reference text, user-facing strings, microphone level math, a wrapper around live speech
 * recognition, page-by-page read-aloud playback with echo splitting, no-op service
 * implementations, and ReadingVmProperties, which derives view state from the outer model's fields
 * and builds the per-line report. LanguageOf picks "ja", "zh" or "en" from the characters present,
 * and that choice drives scoring, the report's word grouping and unit counting. BuildReport and
 * ReadAloudSession both count reference units through ReadingScoreCalculatorUnits, so alignment
 * indices and echo stretch bounds share one numbering. LiveReadingSession collects stable and
 * interim text, which OnLiveTranscriptUpdated copies into the view model through its Ui call.
 * ReadAloudSession runs until its pages end or Stop cancels it, and End then releases its token
 * source.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Assessment;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Reading;
using AlmeBex.Core.Models;
using AlmeBex.Core.Reading;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Services;
using AlmeBex.Core.Text;
using AlmeBex.Core.Text.Lexicon;
using AlmeBex.Core.Voice;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public partial class ReadingViewModel
{
    /// <summary>Where a reading attempt stands.</summary>
    private enum AttemptPhase { Idle, Reading, Transcribing }


    private enum ReportMode { Reading, BookEcho }

    /// <summary>Which text the submit dialog carries.</summary>
    public enum ReadingSubmitKind { PageText, WholeReading, WholeEcho }

    /// <summary>Reference text and scored outcome of one take.</summary>
    private sealed record CompareOutcome(string Transcript, ReadingScoreSummary Score, IReadOnlyList<CharAlignment> Alignment);

    /// <summary>Scores a transcript against the reference text (character units for CJK text, words otherwise).</summary>
    private static class ReadingComparer
    {
        /// <summary>
        /// The language passed to the calculator comes from the reference, not the transcript. So a
        /// Chinese page read back in pinyin is still scored as "zh".
        /// </summary>
        public static CompareOutcome? Compare(string? reference, IReadOnlyList<TranscriptSegment> segments, int total)
        {
            // A blank reference, or a total of zero or less, gives null rather than a zero score.
            // Callers must therefore treat null as "nothing to score".
            if (string.IsNullOrWhiteSpace(reference) || total <= 0) return null;
            // Segments are joined with no separator, so any spacing between words has to come from
            // the segment text itself.
            var transcript = string.Concat(segments.Select(s => s.Text));
            var (score, alignment) = ReadingScoreCalculator.CalculateAnalyzed(reference, transcript, LanguageOf(reference));
            return new CompareOutcome(transcript, score, alignment);
        }

        /// <summary>
        /// Kana (U+3040 to U+30FF) is checked before CJK ideographs (U+4E00 to U+9FFF), so text
        /// that mixes both is "ja". For example "日本語です" gives "ja", "你好" gives "zh", and "Hello"
        /// gives "en". Empty text, and any script outside those two ranges, also falls to "en".
        /// </summary>
        public static string LanguageOf(string text) =>
            text.Any(c => c is >= '\u3040' and <= '\u30ff') ? "ja"
            : text.Any(c => c is >= '\u4e00' and <= '\u9fff') ? "zh" : "en";
    }

    private static class Ls
    {
        /// <summary>
        /// Keys are looked up with the default ordinal comparer, so they must match in case
        /// exactly. Entries holding {0} or {1:g} are meant for Format rather than Str.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["correctionContextJapanese"] = "Correct the Japanese text of this page as it is printed.",
            ["correctionContextChinese"] = "Correct the Chinese text of this page as it is printed.",
            ["micRechecked"] = "Microphone checked again.",
            ["nowReading"] = "Now reading page {0}.",
            ["reasonEcho"] = "Listen, then say each part after the voice.",
            ["reasonRealTime"] = "Read along: the words are scored as you speak.",
            ["reasonRecordPlayback"] = "Listen to the page read aloud.",
            ["readAnyway"] = "Sound is back.",
            ["readingOfBook"] = "{0}% of the book",
            ["recording"] = "Recording. Read the page aloud, then press Stop.",
            ["transcribing"] = "Listening to your reading...",
            ["noSpeech"] = "We couldn't hear any reading. Try again a little closer to the microphone.",
            ["saved"] = "Your reading is saved.",
            ["saveFailed"] = "Your reading was scored but could not be saved.",
            ["practiceDone"] = "Practice done: {0} of {1} right.",
            ["unfinished"] = "A reading of \"{0}\" from {1:g} was not finished.",
            ["unfinishedDiscard"] = "Delete the unfinished recording? This can't be undone.",
            ["suggestSent"] = "Thanks! Your suggestion was sent for review.",
            ["noPages"] = "This book has no pages yet.",
            ["micMissing"] = "No microphone was found.",
            ["transcribeFailed"] = "Your reading could not be listened to: {0}",
        };

        /// <summary>
        /// A missing key comes back as the key itself, so a misspelled key shows on screen as its
        /// own name instead of throwing.
        /// </summary>
        public static string Str(string key) => Texts.TryGetValue(key, out var text) ? text : key;

        /// <summary>
        /// Format("nowReading", 3) gives "Now reading page 3.". A string that is not a key is used
        /// as the format itself. string.Format throws FormatException if the text asks for more
        /// arguments than are given.
        /// </summary>
        public static string Format(string keyOrFormat, params object?[] args) => string.Format(Str(keyOrFormat), args);
    }

    private static class InputLevelService
    {
        /// <summary>
        /// At 50 ms the input-level preview refreshes twenty times a second.
        /// </summary>
        public static readonly TimeSpan PreviewTickInterval = TimeSpan.FromMilliseconds(50);
        /// <summary>A capture silent this long (TimeSpan ticks) counts as lost.</summary>
        public static readonly long CaptureIssueTicks = TimeSpan.FromSeconds(5).Ticks;
        /// <summary>
        /// On ToLevel's scale this threshold sits at (−40 + 60) / 60 ≈ 0.33 of the bar.
        /// </summary>
        public const double HeardSoundDb = -40;

        /// <summary>Average power in dBFS to a 0..1 bar level (-60 dB and below read as silence).</summary>
        public static double ToLevel(double averagePowerDb) => Math.Clamp((averagePowerDb + 60) / 60, 0, 1);

        /// <summary>
        /// Always returns the same fixed name, whichever device is in use.
        /// </summary>
        public static string QuietMicEngineName() => "microphone";
    }

    /// <summary>A page picture that failed to draw is fetched once more, then reported.</summary>
    private sealed class PageImageRecovery(ReadingViewModel o)
    {
        /// <summary>
        /// Holds the id of the page that has already had its one retry. It is null until the first
        /// failure.
        /// </summary>
        private Guid? _retried;
        /// <summary>
        /// The first failure on a page starts a fresh normalize-and-show. A second failure on that
        /// same page sets the error text instead. A failure on another page moves the retry mark
        /// there, so going back to an earlier page allows it one more retry. With no current page,
        /// the failure is only logged.
        /// </summary>
        public void Escalate(string reason)
        {
            o._logger.LogWarning("Page image failed to render: {Reason}", reason);
            if (o.CurrentPage is not { } page) return;
            // The returned task is discarded, so its outcome and any exception are not awaited
            // here. A further failure comes back through Escalate.
            if (_retried != page.Id) { _retried = page.Id; _ = o.NormalizeThenShowAsync(page); }
            else o.PageImageError = "The page picture could not be shown.";
        }
    }

    /// <summary>Keeps the unused input-level meter size next to the bar strip it sizes.</summary>
    private sealed class InputLevelMeter(int barCount) { public int BarCount => barCount; }

    /// <summary>Logical read attempts of one whole-book run (a retake of a page counts once).</summary>
    private sealed class WholeBookTakeTally
    {
        public HashSet<int> PagesTaken { get; } = [];
    }

    /// <summary>Runs an action only once per reason until reset.</summary>
    private sealed class OnceAlerter
    {
        /// <summary>
        /// Set before the action runs, so an action that throws still counts as shown and stays
        /// silent until Reset.
        /// </summary>
        private bool _shown;
        public void Alert(Action action) { if (_shown) return; _shown = true; action(); }
        public void Reset() => _shown = false;
    }

    /// <summary>Restarts a faulted capture at most every few seconds.</summary>
    private sealed class RestartThrottle
    {
        /// <summary>
        /// −1 means "never triggered". Stopwatch timestamps are never negative, so the first call
        /// always runs.
        /// </summary>
        private long _last = -1;
        public void TriggerIfDue(Func<Task> restart)
        {
            var now = Stopwatch.GetTimestamp();
            // Calls within three seconds of the last run are dropped, not queued. For example,
            // calls at 0 s, 1 s and 3.5 s restart at 0 s and 3.5 s only.
            if (_last >= 0 && Stopwatch.GetElapsedTime(_last, now) < TimeSpan.FromSeconds(3)) return;
            // The timestamp is taken before the restart starts, so a restart that fails at once
            // still holds off the next one for three seconds.
            _last = now;
            _ = restart();
        }
    }

    /// <summary>Forwards the TTS engine's "voice needs the network" signal while attached.</summary>
    private sealed class VoiceWatchTracker(ITextToSpeechService tts)
    {
        /// <summary>
        /// Guards against double subscription. Without it, a second Attach would forward each
        /// offline signal twice.
        /// </summary>
        private bool _attached;
        public event EventHandler? VoiceUnavailableOffline;
        public void Attach() { if (_attached) return; _attached = true; tts.VoiceUnavailableOffline += OnOffline; }
        public void Detach() { if (!_attached) return; _attached = false; tts.VoiceUnavailableOffline -= OnOffline; }
        /// <summary>
        /// The forwarded event carries the tracker as its sender, not the engine.
        /// </summary>
        private void OnOffline(object? sender, EventArgs e) => VoiceUnavailableOffline?.Invoke(this, e);
    }

    private sealed record LiveOptions(bool InterimResults);

    private static class ReadingSessionDefaults
    {
        /// <summary>
        /// Live runs always ask the engine for interim hypotheses, so the transcript can show
        /// unstable text while the reader speaks.
        /// </summary>
        public static LiveOptions ForLive() => new(InterimResults: true);
    }

    /// <summary>
    /// A live (streaming) recognition run: starts the engine's live session, forwards its
    /// hypotheses and failure, and hands back the final transcript.
    /// </summary>
    private sealed class LiveReadingSession
    {
        private readonly IAsrService _asr;
        private readonly LiveOptions _options;
        private readonly ILogger _logger;
        private ILiveAsrSession? _session;
        /// <summary>
        /// Finalized segments in arrival order. Each one starts where the previous one ended.
        /// </summary>
        private readonly List<TranscriptSegment> _stable = [];
        /// <summary>
        /// The latest unstable hypothesis. Each interim update replaces it, and a stable update
        /// clears it.
        /// </summary>
        private string _interim = "";
        /// <summary>
        /// Restarted at StartAsync. Segment times are measured on this clock from that moment, not
        /// taken from the engine.
        /// </summary>
        private readonly Stopwatch _clock = new();

        public LiveReadingSession(IAsrService asr, ITextToSpeechService? tts, IAudioDecoder? decoder,
            IReadAloudSettings? readAloud, IPinyinService? pinyin, LiveOptions options, ILogger logger)
        {
            _asr = asr;
            _options = options;
            _logger = logger;
        }

        public event EventHandler<LiveTranscriptUpdate>? TranscriptUpdated;
        public event EventHandler<LiveRecognitionFailure>? SessionFailed;
        public event EventHandler<double>? QualitySample;

        /// <summary>
        /// Becomes true only once the engine's session has been assigned, after handlers are
        /// hooked. Any update that arrives before that is seen by the view model while this is
        /// still false.
        /// </summary>
        public bool IsActive => _session is not null;

        /// <summary>
        /// State is cleared before awaiting the engine, so text from an earlier run never mixes
        /// into the new one.
        /// </summary>
        public async Task StartAsync(string? language, string? recordToPath)
        {
            _stable.Clear();
            _interim = "";
            _clock.Restart();
            var session = await _asr.StartLiveSessionAsync(new LiveAsrOptions
            {
                Language = language, RecordToPath = recordToPath, InterimResults = _options.InterimResults,
            });
            // Handlers go on before the session is stored, so no update raised right after start
            // is missed by OnUpdate.
            session.TranscriptUpdated += OnUpdate;
            session.Failed += OnFailed;
            _session = session;
        }

        /// <summary>
        /// Returns null when nothing is running. _session is cleared first, so IsActive turns false
        /// and a second call returns null too. Handlers come off before stopping, so updates raised
        /// during stop are not forwarded. The finally block disposes the session even if StopAsync
        /// throws, and that exception still reaches the caller.
        /// </summary>
        public async Task<TranscriptResult?> StopAsync()
        {
            if (_session is not { } session) return null;
            _session = null;
            session.TranscriptUpdated -= OnUpdate;
            session.Failed -= OnFailed;
            try { return await session.StopAsync(); }
            finally { await session.DisposeAsync(); }
        }

        /// <summary>What has been heard so far, the stable parts followed by the current hypothesis.</summary>
        public List<TranscriptSegment> BuildTranscript()
        {
            // A copy is returned, so later updates do not change a list the caller already holds.
            var all = new List<TranscriptSegment>(_stable);
            // The interim text becomes a zero-length segment stamped at the current elapsed time.
            // It is not kept in _stable.
            if (_interim.Length > 0) all.Add(new TranscriptSegment(_interim, _clock.Elapsed, _clock.Elapsed));
            return all;
        }

        private void OnUpdate(object? sender, LiveTranscriptUpdate update)
        {
            if (update.IsStable)
            {
                // Times record when results arrived, not when they were spoken. A first stable
                // result at 2.0 s spans 0 to 2.0, and the next one at 3.5 s spans 2.0 to 3.5.
                var start = _stable.Count > 0 ? _stable[^1].End : TimeSpan.Zero;
                _stable.Add(new TranscriptSegment(update.Text, start, _clock.Elapsed));
                _interim = "";
            }
            else _interim = update.Text;
            // The quality sample is the length in characters of the update's text, as a double.
            QualitySample?.Invoke(this, update.Text.Length);
            // Both events are raised on whatever thread the engine uses. The view model's handler
            // moves the work to the UI itself.
            TranscriptUpdated?.Invoke(this, update);
        }

        private void OnFailed(object? sender, LiveRecognitionFailure failure)
        {
            // The failure is only logged and passed on. The engine session stays referenced until
            // StopAsync is called.
            _logger.LogWarning("Live recognition failed: {Kind} {Code}", failure.Kind, failure.Code);
            SessionFailed?.Invoke(this, failure);
        }
    }

    /// <summary>
    /// EchoStart and EchoEnd are reference-unit positions on the page. They limit playback only
    /// when EchoEnd is greater than EchoStart.
    /// </summary>
    private sealed record ReadAloudContext(double Rate, IReadOnlySet<int> IgnoredPages, uint WordColorArgb,
        double WordHighlightWidth, float EchoStart, float EchoEnd, string? VoiceId, EchoUnit EchoUnit = EchoUnit.Sentence,
        bool richAudio = false, double EchoGapSeconds = 0);

    private sealed record EchoSessionInfo(bool Endless, DateTimeOffset StartedAt, int Total, int Saved, int SavedOnline);

    /// <summary>The plain-text report of an Echo pass: what was said against each reference unit.</summary>
    private static class EchoReportBuilder
    {
        /// <summary>
        /// The score is worked out again from the joined segments against referenceText. The output
        /// is one header line with percentage, units and save counts, then the reference text and
        /// the transcript on their own lines.
        /// </summary>
        public static string Build(IReadOnlyList<TranscriptSegment> segments, IReadOnlyList<string> reference, string referenceText, EchoSessionInfo info)
        {
            var transcript = string.Concat(segments.Select(s => s.Text));
            var (score, _) = ReadingScoreCalculator.CalculateAnalyzed(referenceText, transcript, ReadingComparer.LanguageOf(referenceText));
            return $"Echo reading, {info.StartedAt.ToLocalTime():g}: {score.ScorePct:0}% ({score.Correct} of {score.Expected} units), "
                + $"{info.Saved} saved ({info.SavedOnline} online).\n{referenceText}\n{transcript}";
        }
    }

    /// <summary>Runs of consecutive reference units (one per stretch of the page the report covers).</summary>
    private static class LocalReportRange
    {
        /// <summary>
        /// Entries with a negative reference index are skipped. The rest are sorted, and an index
        /// no more than one past the current run's end extends that run. For example, 3, 4, 4, 5,
        /// 8, 9 gives (3,5) and (8,9). An empty input gives an empty list.
        /// </summary>
        public static List<(int Start, int End)> FromAlignments(List<CharAlignment> alignments)
        {
            var ranges = new List<(int Start, int End)>();
            foreach (var i in alignments.Where(a => a.ReferenceIndex >= 0).Select(a => a.ReferenceIndex).Order())
                if (ranges.Count > 0 && ranges[^1].End + 1 >= i) ranges[^1] = (ranges[^1].Start, i);
                else ranges.Add((i, i));
            return ranges;
        }
    }

    /// <summary>No cache: the page picture is fetched through the blob store's signed link each time.</summary>
    private sealed class NoOpImageCache(AlmeBex.Core.CloudBackend.Data.Blob.IBlobStorageService blob) : AlmeBex.Core.CloudBackend.Data.Blob.IImageCache
    {
        public Task<string?> GetDisplayUriAsync(string blobPath, CancellationToken ct = default) => GetDisplayUriAsync(blobPath, null, ct);
        /// <summary>
        /// Every call asks the blob store for a fresh link valid for one hour. Nothing is kept
        /// between calls.
        /// </summary>
        public async Task<string?> GetDisplayUriAsync(string blobPath, string? version, CancellationToken ct = default) =>
            await blob.GetSignedUrlAsync(blobPath, TimeSpan.FromHours(1), ct);
        /// <summary>
        /// Warming and pruning do no work and report zero.
        /// </summary>
        public Task<int> WarmAsync(IReadOnlyCollection<string> blobPaths, CancellationToken ct = default) => Task.FromResult(0);
        public Task<long> PruneAsync(CancellationToken ct = default) => Task.FromResult(0L);
    }

    /// <summary>
    /// Reports the pinyin aid as unavailable, which hides pinyin features and makes BuildWords find
    /// no readings.
    /// </summary>
    private sealed class NoOpPinyinService : IPinyinService { public bool IsAvailable => false; }

    private sealed class NoOpCedictService : ICedictService
    {
        public bool IsAvailable => false;
        /// <summary>
        /// Every lookup fails and sets the gloss to an empty string.
        /// </summary>
        public bool TryGetGloss(string term, out string gloss) { gloss = ""; return false; }
    }

    private sealed class NoOpReadingActivityService : AlmeBex.Core.CloudBackend.Reminders.IReadingActivityService
    {
        public Task RecordAsync(string kind, CancellationToken ct = default) => Task.CompletedTask;
    }

    private sealed class NoOpComprehensionCheckService : AlmeBex.Core.CloudBackend.Comprehension.IComprehensionCheckService
    {
        public Task<IReadOnlyList<AlmeBex.Core.Comprehension.ComprehensionItem>> GenerateAsync(string text, string language,
            string uiLanguage, int? readingGrade = null, string? bookTitle = null, int questionCount = 3, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AlmeBex.Core.Comprehension.ComprehensionItem>>([]);
    }

    private sealed class NoOpConnectivity : AlmeBex.Core.CloudBackend.Connectivity.IConnectivity
    {
        /// <summary>
        /// Always reports online. Subscriptions to Changed are dropped, so it never fires.
        /// </summary>
        public bool IsOnline => true;
        public event EventHandler<bool>? Changed { add { } remove { } }
    }

    private sealed class NoOpWholeBookReadingSaver : AlmeBex.Core.CloudBackend.Reading.IWholeBookReadingSaver
    {
        /// <summary>
        /// Every save reports that nothing was read and no audio is available, with an empty list.
        /// </summary>
        public Task<WholeBookSaveResult> SaveAsync(Guid bookId, CancellationToken ct = default) =>
            Task.FromResult(new WholeBookSaveResult(WholeBookAlignmentStatus.NothingRead, WholeBookAudioAvailability.Unavailable, []));
    }

    /// <summary>
    /// The read-aloud run over a page sequence: speaks each page's text through the speaker,
    /// with pause/resume where the speaker offers it.
    /// </summary>
    private sealed class ReadAloudSession(IReadAloudSpeaker speaker)
    {
        /// <summary>
        /// One token source per run. StartAsync replaces it, and End disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Stop cancels but leaves _cts set, so IsActive stays true until End is called.
        /// </summary>
        public bool IsActive => _cts is not null;
        public bool IsPlaying => IsActive && speaker.Status == SpeechStatus.Speaking;
        public bool IsPaused => IsActive && speaker.Status == SpeechStatus.Paused;
        /// <summary>
        /// Pause support follows the speaker's HasSpeech flag.
        /// </summary>
        public bool SupportsPause => speaker.HasSpeech;
        public bool Echo { get; set; }

        /// <summary>Told the spoken share (0 to 1) of the page being read, as the voice goes.</summary>
        public Action<Page, double>? Progress { get; set; }

        /// <summary>Told each part of an echo read as the voice starts it.</summary>
        public Action<string?>? EchoSegment { get; set; }

        /// <summary>
        /// A plain read speaks each page whole. An echo read speaks it part by part (its sentences, or for phrases each
        /// sentence cut again after its commas and clause marks), each followed by the echo gap; with a stretch to echo,
        /// only the parts over that stretch.
        /// </summary>
        public async Task StartAsync(IReadOnlyList<Page> pages, ReadAloudContext context)
        {
            // Cancelling the previous source makes an earlier run's loop stop before it speaks the
            // next part.
            _cts?.Cancel();
            // The loop keeps its own local source, so it goes on checking its own token even after
            // a later StartAsync replaces _cts.
            var cts = _cts = new CancellationTokenSource();
            foreach (var page in pages)
            {
                // After cancellation the remaining pages are passed over with continue. Page
                // numbers listed as ignored are skipped in every run.
                if (cts.IsCancellationRequested || context.IgnoredPages.Contains(page.PageNumber)) continue;
                if (string.IsNullOrWhiteSpace(page.ReferenceText)) continue;
                var text = page.ReferenceText;
                // In phrase mode each sentence is split again after commas, enumeration commas and
                // semicolons, with the lookbehind keeping each mark on its piece. For example,
                // "我们走吧，好不好？" becomes "我们走吧，" and "好不好？".
                IEnumerable<string> parts = !Echo ? [text] : PageRecording.SplitSentences(text).SelectMany(s => context.EchoUnit != EchoUnit.Phrase ? [s]
                    : System.Text.RegularExpressions.Regex.Split(s, "(?<=[,，、;；])").Where(p => !string.IsNullOrWhiteSpace(p)));
                // "at" is where the next part is searched for in the page text. "unit" is the
                // running unit count before the current part.
                var (at, unit) = (0, 0);
                try
                {
                    foreach (var part in parts)
                    {
                        // Searching from "at" makes a sentence that repeats on a page match its
                        // next occurrence, not its first.
                        var (start, first) = (text.IndexOf(part, at, StringComparison.Ordinal), unit);
                        at = start + part.Length;
                        // Units are counted the same way as report lines, so EchoStart and EchoEnd
                        // line up with alignment indices.
                        unit += ReadingVmProperties.ReadingScoreCalculatorUnits(part);
                        // A part is skipped only when it lies wholly outside the stretch. With a
                        // stretch of 5 to 12, parts covering units 0–4 and 15–20 are skipped,
                        // while parts 4–10 and 10–15 play.
                        if (context.EchoEnd > context.EchoStart && (unit <= context.EchoStart || first >= context.EchoEnd)) continue;
                        if (Echo) EchoSegment?.Invoke(part);
                        // The token goes to the speaker, so Stop can end the current utterance as
                        // well as the loop.
                        var speaking = speaker.SpeakAsync(part, null, context.Rate, cts.Token);
                        while (!speaking.IsCompleted && !cts.IsCancellationRequested)
                        {
                            // Progress = (part start + part length × spoken fraction) / page
                            // length, capped at 1. For a 200-character page, a 50-character part
                            // starting at 100 and halfway through gives (100 + 25) / 200 = 0.625.
                            if (speaker.TotalSeconds > 0) Progress?.Invoke(page, Math.Min(1, (start + part.Length * speaker.PositionSeconds / speaker.TotalSeconds) / text.Length));
                            // Polls every 50 ms, or sooner if speech completes, to refresh
                            // progress.
                            await Task.WhenAny(speaking, Task.Delay(50));
                        }
                        // Awaiting here lets a cancellation raised by the speaker reach the catch,
                        // which ends the whole run.
                        await speaking;
                        // The echo gap uses the same token, so Stop during the learner's turn ends
                        // the run at once.
                        if (Echo) await Task.Delay(TimeSpan.FromSeconds(context.EchoGapSeconds), cts.Token);
                    }
                    // The page is reported as fully read only when it finished without
                    // cancellation.
                    if (!cts.IsCancellationRequested) Progress?.Invoke(page, 1);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        public void Pause() => speaker.Pause();
        public void Resume() => speaker.Resume();
        /// <summary>
        /// Completes at once with no effect on the speaker.
        /// </summary>
        public Task UnmuteAsync() => Task.CompletedTask;
        /// <summary>
        /// Cancels the run, then stops the speaker, so the loop cannot start another part after the
        /// speaker halts.
        /// </summary>
        public void Stop() { _cts?.Cancel(); speaker.Stop(); }
        public void End() { _cts?.Dispose(); _cts = null; }
    }

    /// <summary>The view state the reading view model reads through <c>_vm</c>: figures worked out from its fields.</summary>
    private sealed class ReadingVmProperties(ReadingViewModel o)
    {
        /// <summary>
        /// Starts as the outer model's collection. The ReadingChars setter replaces only this copy
        /// and raises the outer PropertyChanged.
        /// </summary>
        private ObservableCollection<ReadingChar> _readingChars = o._readingChars;

        public ObservableCollection<ComprehensionQuestionVm> ComprehensionQuestions => o._comprehensionQuestions;
        public bool CanCheckComprehension => o.HasComprehension && !o.ComprehensionChecked && !o.IsComprehensionLoading;
        public ObservableCollection<Page> Pages => o._pageList;
        public ObservableCollection<CharAlignment> Alignments => o._charAlignments;
        public bool HasPageImageError => !string.IsNullOrEmpty(o.PageImageError);
        public bool ShowPauseButton => o.IsRecording && o.CanPauseRecording && !o.IsRecordingPaused;
        public bool ShowResumeButton => o.IsRecording && o.IsRecordingPaused;
        public bool IsNotBusy => !o.IsBusy;
        public bool IsNotRecording => !o.IsRecording;
        public bool HasTranscript => !string.IsNullOrWhiteSpace(o.TranscriptText);
        /// <summary>
        /// Any kana or CJK ideograph in the transcript counts, Japanese included. A null or empty
        /// transcript counts as "en", so this is false.
        /// </summary>
        public bool TranscriptUsesCharacterScript => ReadingComparer.LanguageOf(o.TranscriptText ?? "") != "en";
        /// <summary>
        /// Echo-graded mode never offers live recognition, even when the engine supports it.
        /// </summary>
        public bool CanUseLiveMode => o._asr.SupportsLiveRecognition && o.Mode != ReadingMode.EchoGraded;
        public bool CanToggleLiveMode => CanUseLiveMode && !o.IsRecording;
        /// <summary>
        /// Live mode loses the recording unless the engine is a live service that says it produces
        /// one.
        /// </summary>
        public bool LiveModeLosesRecording => o.IsLiveMode && o._asr is not ILiveAsrService { LiveProducesRecording: true };
        /// <summary>
        /// The warning is kept out of practice mode.
        /// </summary>
        public bool ShowLiveNoRecordingWarning => LiveModeLosesRecording && o.Mode != ReadingMode.Ungraded;
        public bool CanGoPrev => o.CurrentPageIndex > 0;
        /// <summary>
        /// An index of −1 (no page) or an empty list gives false. With 3 pages, index 1 gives true
        /// and index 2 gives false.
        /// </summary>
        public bool CanGoNext => o.CurrentPageIndex >= 0 && o.CurrentPageIndex < Pages.Count - 1;
        public bool HasCurrentPage => o.CurrentPage is not null;
        /// <summary>
        /// Shown only when pages exist but none is current. An empty book uses the no-pages message
        /// instead.
        /// </summary>
        public bool ShowNoPageSelected => !HasCurrentPage && Pages.Count > 0;
        public bool HasNoPagesMessage => !string.IsNullOrEmpty(o.NoPagesMessage);
        /// <summary>
        /// Only the file name of the blob path is exposed, not its folders.
        /// </summary>
        public string? CurrentPageImageName => o.CurrentPage?.ImageBlobPath is { } p ? Path.GetFileName(p) : null;
        public string? BookLanguage => o.SelectedBook?.Language;
        public bool ShowDeleteLastReading => o._lastSessionId is not null;
        public bool CanImport => !o.IsRecording && !o.IsBusy;
        public bool HasEchoReadSummary => !string.IsNullOrEmpty(o.EchoReadSummary);
        public bool CanOpenEchoReport => o._echoReportRequest is not null;
        public bool CanShowPinyinAid => o._pinyin.IsAvailable;
        public bool HasEchoPinyin => o.ShowPinyinAid && !string.IsNullOrEmpty(o.EchoPinyin);
        public bool HasEchoEnglish => o.ShowEnglishAid && !string.IsNullOrEmpty(o.EchoEnglish);
        public bool HasEchoAidHint => HasEchoPinyin || HasEchoEnglish;
        public ObservableCollection<InputLevelBar> InputLevelBars => o._inputLevelBars;
        public bool ShowHearingSound => o.ShowInputLevel && o.IsHearingSound;
        public bool ShowNoSoundWarning => o.ShowInputLevel && o.NoSoundDetected && !o.CaptureLost;
        public bool ShowCaptureLostWarning => o.ShowInputLevel && o.CaptureLost;
        public bool IsPractice => o.Mode == ReadingMode.Ungraded;
        public bool IsScoring => o.Mode == ReadingMode.Graded;
        public bool IsWholeBook => o.Mode == ReadingMode.WholeBook;
        public bool IsEchoRead => o.Mode == ReadingMode.EchoGraded;
        public bool CanUseEchoRead => ShowReadAloud;
        public bool CanChangeMode => !o.IsRecording && !o.IsTranscribing && !o.IsReading;
        public ObservableCollection<ReadingChar> ReadingChars
        {
            get => _readingChars;
            set { _readingChars = value; o.OnPropertyChanged(nameof(ReadingViewModel.ReadingChars)); }
        }
        public bool IsNotReading => !o.IsReading;
        public bool ShowReadAloud { get; set; }
        public bool SupportsPause => o._speaker.SupportsPause;
        /// <summary>
        /// The playing check comes first, so a speaker that is neither playing nor paused shows
        /// "Play".
        /// </summary>
        public string PlayPauseLabel => o._speaker.IsPlaying ? "Pause" : o._speaker.IsPaused ? "Resume" : "Play";
        public bool CanPlayPause => ShowReadAloud && HasCurrentPage && !o.IsRecording;
        public bool IsPreparing { get; set; }
        public bool ShowKaraokeStyle => ShowReadAloud;
        public bool ShowReadPageButtons => ShowReadAloud && HasCurrentPage;
        public bool ShowBookScrubber => ShowReadAloud && Pages.Count > 1;
        public bool ShowPageProgress => ShowReadAloud && o.IsReading;
        public string VoiceUnavailableOfflineHint => "This voice needs the internet. Connect, or choose another voice.";
        public bool CanInstallVoice => o._appSettings.CanOpenVoiceInstallSettings;
        public string NoVoiceHint => "No voice for this language is installed.";
        public string InstallVoiceLabel => "Install a voice";
        public string AddVoicesLabel => "Add voices";
        public ObservableCollection<string> SpeedOptions { get; set; } = o._speedOptions;
        public string EchoGapText => $"{o.EchoGapSeconds:0.0} s";
        public ObservableCollection<string> EchoUnitOptions { get; set; } = o._echoUnitOptions;
        /// <summary>
        /// Index 1 means phrases. Every other index, including out-of-range ones, means sentences.
        /// </summary>
        public EchoUnit CurrentEchoUnit => o.EchoUnitIndex == 1 ? EchoUnit.Phrase : EchoUnit.Sentence;
        /// <summary>
        /// Echo is in force only when it is switched on and the mode is echo-graded. Settings show
        /// for either condition, and in the panel only outside echo-graded mode.
        /// </summary>
        public bool IsEchoInForce => o.EchoEnabled && IsEchoRead;
        public bool ShowEchoSettings => o.EchoEnabled || IsEchoRead;
        public bool ShowEchoSettingsInPanel => ShowEchoSettings && !IsEchoRead;
        /// <summary>
        /// The index is clamped into range, trailing x's are trimmed, and the rest is parsed with
        /// the invariant culture, so "0.75x" gives 0.75. An empty rate list gives 1.0. An entry
        /// that is not a number once trimmed makes the getter throw.
        /// </summary>
        public double SpeedRate => SpeedRates.Length == 0 ? 1.0 : double.Parse(SpeedRates[Math.Clamp(o.SpeedIndex, 0, SpeedRates.Length - 1)].TrimEnd('x'), System.Globalization.CultureInfo.InvariantCulture);
        public ObservableCollection<string> KaraokeModeOptions { get; set; } = o._karaokeModeOptions;
        public bool HasReadingSelection => !string.IsNullOrEmpty(o.ReadingSelection);
        /// <summary>
        /// The language match is a case-insensitive prefix, so "zh", "zh-CN" and "ZH-tw" all
        /// qualify.
        /// </summary>
        public bool HasPhoneticAid => o._pinyin.IsAvailable && BookLanguage is { } l && l.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Tone analysis also needs audio from a previous take.
        /// </summary>
        public bool CanAnalyzeTones => HasPhoneticAid && o._lastAudioPath is not null;
        public IReadOnlyList<ReadingLevelOption> ReadingLevelOptions => o._readingLevels;
        public string UnfinishedDiscardConfirmBody => Ls.Str("unfinishedDiscard");

        public void PreselectBook(Guid bookId) => o._preselectBookId = bookId;

        /// <summary>
        /// The exception is logged with the caller's template. The user sees only its message, and
        /// any status line is cleared.
        /// </summary>
        public void ReportTranscriptionFailure(Exception ex, string logTemplate, object[] args)
        {
            o._logger.LogWarning(ex, logTemplate, args);
            o.ErrorMessage = Ls.Format("transcribeFailed", ex.Message);
            o.StatusMessage = null;
        }

        /// <summary>
        /// Runs through the model's Ui call. Updates from a session other than the current _live,
        /// or from one already stopped, are dropped. The whole transcript is rebuilt from all
        /// segments each time.
        /// </summary>
        public void OnLiveTranscriptUpdated(object? sender, LiveTranscriptUpdate update) => o.Ui(() =>
        {
            if (!ReferenceEquals(sender, o._live) || !o._live.IsActive) return;
            o.TranscriptSegments = o._live.BuildTranscript();
            o.TranscriptText = string.Concat(o.TranscriptSegments.Select(s => s.Text));
        });

        /// <summary>
        /// Does nothing on the last page. Otherwise it raises the pending flags and starts a new
        /// 100 ms timer whose ticks go to OnAdvanceTick.
        /// </summary>
        public void BeginPendingAdvance()
        {
            if (!CanGoNext) return;
            o.PendingAdvance = true;
            o.IsPending = true;
            o.PendingAdvanceMessage = "Moving to the next page...";
            o._advanceTimer = o._ui.CreateTimer();
            o._advanceTimer.Interval = TimeSpan.FromMilliseconds(100);
            o._advanceTimer.Tick += o.OnAdvanceTick;
            o._advanceTimer.Start();
        }

        /// <summary>
        /// Null or empty paths are ignored. Only IO and access errors are caught and logged, and
        /// any other exception reaches the caller.
        /// </summary>
        public void TryDeleteFile(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { o._logger.LogWarning(ex, "Could not delete {Path}", path); }
        }

        public void SetStatus(string? message) => o.StatusMessage = message;

        /// <summary>
        /// Resets every result field, comprehension included. Alignments and report lines are
        /// emptied in place, so bound views keep the same collections.
        /// </summary>
        public void ClearResult()
        {
            o.HasResult = false;
            o.HasReport = false;
            o.IsPracticeResult = false;
            o.PracticeMessage = null;
            o.OverallEmoji = null;
            o.OverallMessage = null;
            o.ResultTitle = null;
            o.ResultFeedback = null;
            o.ScoredButIncomplete = false;
            o.OverallScorePct = 0;
            o.TranscriptText = null;
            o.TranscriptSegments = [];
            o.CompareResult = null;
            o.ErrorMessage = null;
            Alignments.Clear();
            o.ReportLines.Clear();
            o.ClearComprehension();
        }

        public void SetEchoReportRequest(BookReportRequest? request) => o._echoReportRequest = request;

        /// <summary>
        /// The summary counts the pass's pages and the savedOnline figure passed in.
        /// </summary>
        public void OfferEchoReport(EchoPass pass, int savedOnline) =>
            o.EchoReadSummary = $"{pass.Pages.Count} pages read, {savedOnline} saved.";

        public void OnEchoSegmentChanged(string? text) { o._echoSegmentText = text; RefreshEchoAid(); }

        /// <summary>
        /// The aids show the whole page's pinyin and translation, not the current segment's. They
        /// show only while an echo segment is active and the matching toggle is on.
        /// </summary>
        public void RefreshEchoAid()
        {
            var page = o.CurrentPage;
            o.EchoPinyin = o.ShowPinyinAid && o._echoSegmentText is not null ? page?.Pinyin : null;
            o.EchoEnglish = o.ShowEnglishAid && o._echoSegmentText is not null ? page?.EnglishTranslation : null;
        }

        public void ClearEchoAid() { o._echoSegmentText = null; o.EchoPinyin = null; o.EchoEnglish = null; }

        public void AttachVoiceWatch() => o._voiceWatch.Attach();
        public void DetachVoiceWatch() => o._voiceWatch.Detach();

        public void SyncKaraokeToEcho()
        {
            // ??= keeps the FollowAlong value from the first time echo took over, even across
            // repeated calls. It is restored and forgotten once echo is no longer in force.
            if (IsEchoInForce) { o._karaokeBeforeEcho ??= o.FollowAlong; o.FollowAlong = false; }
            else if (o._karaokeBeforeEcho is { } before) { o.FollowAlong = before; o._karaokeBeforeEcho = null; }
        }

        /// <summary>
        /// Taps select a range in pairs. The first tap anchors a one-character selection, the
        /// second closes the range in either direction, and the third starts again. For example, a
        /// tap on 7 then on 3 selects 3 to 7. Every accepted tap also speaks the word at the tapped
        /// index.
        /// </summary>
        public void OnReadingCharTapped(ReadingChar c)
        {
            var index = ReadingChars.IndexOf(c);
            // Characters that are not in the list, or cannot be highlighted, change neither the
            // selection nor the open range.
            if (index < 0 || !c.IsHighlightable) return;
            if (!o._rangeOpen) { o._selAnchor = index; o._rangeOpen = true; }
            else o._rangeOpen = false;
            var (from, to) = (Math.Min(o._selAnchor, index), Math.Max(o._selAnchor, index));
            for (var i = 0; i < ReadingChars.Count; i++) ReadingChars[i].IsSelected = i >= from && i <= to;
            o.SelectionStart = from;
            o.SelectionEnd = to;
            o.ReadingSelection = string.Concat(ReadingChars.Skip(from).Take(to - from + 1).Select(r => r.Text));
            o.SpeakWordAt(index);
        }

        /// <summary>
        /// Any kind other than substituted, missed or inserted, Match included, reads as right.
        /// </summary>
        public void OnReportUnitTapped(CharAlignment unit) =>
            o.StatusMessage = unit.Kind switch
            {
                AlignmentType.Substituted => $"\"{unit.Expected}\" was read as \"{unit.Said}\".",
                AlignmentType.Missed => $"\"{unit.Expected}\" was missed.",
                AlignmentType.Inserted => $"\"{unit.Said}\" was added.",
                _ => $"\"{unit.Expected}\" was read right.",
            };

        /// <summary>Splits the aligned reference into its lines and grades each one.</summary>
        public void BuildReport(string? reference, IReadOnlyList<CharAlignment> alignments, IReadOnlyList<TranscriptSegment> segments)
        {
            // Cleared first, so an empty reference leaves no report lines behind.
            o.ReportLines.Clear();
            if (string.IsNullOrEmpty(reference)) return;
            // Blank lines are dropped and the rest trimmed. unitIndex then walks the reference
            // numbering line by line, so lines of 4 and 6 units take indices 0–3 and 4–9.
            var lines = reference.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var unitIndex = 0;
            foreach (var line in lines)
            {
                var count = ReadingScoreCalculatorUnits(line);
                // Inserted alignments with a negative reference index fall in no line.
                var lineUnits = alignments.Where(a => a.ReferenceIndex >= unitIndex && a.ReferenceIndex < unitIndex + count).ToList();
                unitIndex += count;
                // A line with no letters or digits (punctuation only) adds no units and gets no
                // report row.
                if (count == 0) continue;
                var summary = new ReadingScorer().Summarize(lineUnits);
                // 90% or more is good, and 60% or more is fair. For example, 85% gives Fair and an
                // orange accent.
                var verdict = summary.ScorePct >= 90 ? ReportVerdict.Good : summary.ScorePct >= 60 ? ReportVerdict.Fair : ReportVerdict.Poor;
                var vm = new ReportLineVm
                {
                    ReferenceText = line,
                    AccuracyPct = summary.ScorePct,
                    Verdict = verdict,
                    Emoji = Emoji(summary.ScorePct),
                    Message = summary.Missed + summary.Substituted == 0 ? "All read right." : $"{summary.Missed} missed, {summary.Substituted} read differently.",
                    AccentBrush = new SolidColorBrush(verdict switch
                    {
                        ReportVerdict.Good => Microsoft.UI.Colors.SeaGreen,
                        ReportVerdict.Fair => Microsoft.UI.Colors.Orange,
                        _ => Microsoft.UI.Colors.IndianRed,
                    }),
                };
                foreach (var u in lineUnits) vm.Units.Add(u);
                // No audio ranges are passed here, so each word's audio start and end stay null.
                o.BuildWords(vm, lineUnits, []);
                o.ReportLines.Add(vm);
            }
            // Set only when the loop ran. The early return above leaves this flag as it was.
            o.HasReport = o.ReportLines.Count > 0;
        }

        public void BuildWords(ReportLineVm line, List<CharAlignment> units, IReadOnlyList<LineAudioMapper.LineRange?> unitRanges)
        {
            line.Words.Clear();
            // A Chinese line's units go together into the dictionary's words, as the page's own pinyin splits them,
            // each with its pinyin and gloss from that dictionary; elsewhere each unit is a word.
            var zh = ReadingComparer.LanguageOf(line.ReferenceText) == "zh";
            var index = PinyinIndex.FromService(o._pinyin);
            // A Chinese line is grouped by the dictionary's word lengths over its expected
            // characters. For example, 我, 们, 走 with lengths [2, 1] gives "我们" and "走". Elsewhere
            // every unit has length 1.
            var sizes = zh ? index.Words(string.Concat(units.Select(u => u.Expected))).Select(w => w.Word.Length).ToList() : units.Select(_ => 1).ToList();
            // The loop steps by each group's size and stops when either units or sizes run out.
            for (int i = 0, w = 0; i < units.Count && w < sizes.Count; i += sizes[w++])
            {
                var u = units[i];
                // A unit with no expected text starts no word, but its group's size is still
                // stepped over.
                if (u.Expected is null) continue;
                // The group is clipped to the units left, so a dictionary word longer than the
                // remaining units cannot overrun.
                var group = units.GetRange(i, Math.Min(sizes[w], units.Count - i));
                var word = string.Concat(group.Select(g => g.Expected));
                var range = i < unitRanges.Count ? unitRanges[i] : null;
                // Audio runs from the first unit's range start to the last unit's range end.
                // Either one is null when no range covers it.
                var last = i + group.Count - 1 < unitRanges.Count ? unitRanges[i + group.Count - 1] : null;
                // The word is green only when every unit in it matched. Otherwise it is red.
                line.Words.Add(new WordBreakdownVm
                {
                    Word = word,
                    Pinyin = zh && index.TryGetReading(word, out var reading) ? reading : null,
                    English = zh && o._cedict.TryGetGloss(word, out var gloss) ? gloss : null,
                    Brush = new SolidColorBrush(group.All(g => g.Kind == AlignmentType.Match) ? Microsoft.UI.Colors.SeaGreen : Microsoft.UI.Colors.IndianRed),
                    UsesCharacterScript = TranscriptUsesCharacterScript,
                    AudioStart = range?.Start,
                    AudioEnd = last?.End,
                });
            }
        }

        /// <summary>
        /// Each line's notes are rebuilt from scratch. A wrong syllable whose character appears in
        /// several lines is noted in each of them.
        /// </summary>
        public void ApplyToneNotes(ToneAnalysis analysis)
        {
            foreach (var line in o.ReportLines)
            {
                line.ToneNotes.Clear();
                foreach (var s in analysis.Syllables.Where(s => !s.IsCorrect && line.ReferenceText.Contains(s.Character)))
                    line.ToneNotes.Add(new ToneNoteVm { Character = s.Character, Text = $"{s.Character}: tone {s.ExpectedTone}", AccentBrush = new SolidColorBrush(Microsoft.UI.Colors.Orange) });
                line.NotifyToneNotesChanged();
            }
        }

        /// <summary>
        /// _suppressLevelWrite is true only during the assignment. A stored level id that is not
        /// found falls back to the third level, so the list needs at least three entries.
        /// </summary>
        public void InitializeTypeScale()
        {
            o._suppressLevelWrite = true;
            o.SelectedReadingLevel = o._readingLevels.FirstOrDefault(l => l.Id == o._appearance.LevelId) ?? o._readingLevels[2];
            o._suppressLevelWrite = false;
            ApplyTypeScale();
        }

        public void ApplyTypeScale()
        {
            var level = o.SelectedReadingLevel ?? o._readingLevels[2];
            // SizeStep 2 gives 1.2, turning a 24-point base into 28.8. A negative step shrinks
            // text, and −10 makes it zero.
            var step = 1 + 0.1 * o._appearance.SizeStep;
            o.ChineseFontSize = level.ChineseSize * step;
            o.PinyinAidFontSize = level.PinyinSize * step;
            o.EnglishAidFontSize = level.EnglishSize * step;
        }

        public void RefreshUnfinishedRecordings() => o.LoadUnfinishedRecording();

        /// <summary>
        /// English counts whitespace-separated tokens holding a letter or digit, so "Hello, world —
        /// 2!" gives 3. Other languages count letters and digits, so "你好，世界" gives 4.
        /// </summary>
        internal static int ReadingScoreCalculatorUnits(string line) =>
            ReadingComparer.LanguageOf(line) == "en"
                ? line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Count(w => w.Any(char.IsLetterOrDigit))
                : line.Count(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Thresholds are 90, 75 and 50. Below 50 gives the last symbol.
    /// </summary>
    private static string Emoji(double pct) => pct >= 90 ? "🌟" : pct >= 75 ? "😊" : pct >= 50 ? "🙂" : "💪";
}

internal enum ReadAloudMode { PageRead, EchoWord, CharacterRead }

public partial class ReadingChar
{
    /// <summary>The same character with no highlight, selection or read state.</summary>
    public bool IsReadable => IsHighlightable;

    /// <summary>The character's place in the page text, which its button carries as its Tag.</summary>
    public int Index { get; init; }

    /// <summary>The character's pinyin on a Chinese page; null elsewhere.</summary>
    public string? Pinyin { get; init; }

    /// <summary>The width a space keeps on the page, where a text block holding only a space measures nothing.</summary>
    public double MinWidth => !IsLineBreak && string.IsNullOrWhiteSpace(Text) ? 8 : 0;

    /// <summary>
    /// Copies text, line break, highlightable, line-end, index and pinyin into a new object. Any
    /// property not listed keeps whatever a new ReadingChar starts with, so selection and highlight
    /// state are dropped.
    /// </summary>
    public static ReadingChar Plain(ReadingChar c) =>
        new() { Text = c.Text, IsLineBreak = c.IsLineBreak, IsHighlightable = c.IsHighlightable, EndsLine = c.EndsLine, Index = c.Index, Pinyin = c.Pinyin };
}
