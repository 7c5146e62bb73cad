using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.Voice;
using AlmeBex.ViewModels;

namespace AlmeBex.Services.Voice;

/// <summary>
/// Kid mode Read Aloud sequencer. Speaks ONE page as Japanese, strictly in order
/// (up / down / background jobs never interrupt), and drives the dim-overlay karaoke
/// highlight from <see cref="IReadAloudSpeaker"/> progress.
/// </summary>
public sealed partial class ReadAloudPlayer
{
    private readonly ITextToSpeechService _tts;
    private readonly IReadAloudSpeaker _speaker;
    private readonly ILogger _logger;
    private readonly DispatcherQueue _ui;
    private readonly DispatcherQueueTimer _progressTimer;

    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _pageCts;
    /// <summary>
    /// Zero until the first Stop; ticks and range callbacks ignore it then, and queued callbacks
    /// compare it to drop work from an older session.
    /// </summary>
    private int _generation;
    private KaraokeProgressTracker _tracker = null!;
    private IReadOnlyList<ReadingChar> _highlightable = Array.Empty<ReadingChar>();
    /// <summary>
    /// -1 means no chip is lit; always bounds-checked, because _highlightable can be swapped for an
    /// empty list.
    /// </summary>
    private int _lastHighlightIndex;
    private bool _paused;
    private double _progressOffset;   // fraction of the page spoken before this window began
    private double _progressSpan;     // fraction this spoken window covers (1.0 = remainder)

    // Fresh getters resolved on EVERY utterance — never captured from a translator —
    // so an in-session JA→EN ↔ CN→EN language switch flips the pronunciation next play.
    public Func<string> LanguageCode { get; set; } = null!;
    public Func<double> Rate { get; set; } = null!;
    public Func<int> KaraokeMode { get; set; } = null!;
    public Func<bool> EchoMode { get; set; } = null!;
    public Func<double> EchoGapSeconds { get; set; } = null!;
    // The echo grain (word / phrase / sentence) — read fresh each Play, so the Read page's
    // Echo dropdown steers the SAME pipeline the Voice settings page and cloud generation use.
    public Func<EchoUnit> EchoUnit { get; set; } = null!;
    /// <summary>Background notification hook: the segment text the user is CURRENTLY hearing,
    /// fired whenever the spoken segment changes (per-segment echo only). The shell persists
    /// it for the offline "Now" → hear queue.</summary>
    public Action<string>? EchoSegmentChanged { get; set; }
    /// <summary>Background-audio hooks (kid mode only): held silent across an echo gap so iPadOS
    /// can't freeze a foreground-audio app in the half-second current-item window.</summary>
    public Func<Task>? EchoGapStarted { get; set; }
    public Func<Task>? EchoGapEnded { get; set; }
    /// <summary>Listen-progress reporter: the spoken fraction of the page, 0→1 (snaps to 1 at
    /// the end). Fires on the UI thread throughout a play AND once at 1 on a natural finish, so
    /// "Heard" counts whole-page listens — not just pages the kid happened to read.</summary>
    public Action<double>? ProgressChanged { get; set; }

    /// <summary>Settable so the kid-mode voice PICKER can change the voice live — the next
    /// Play re-resolves for it (setting it does NOT stop the current utterance).</summary>
    public string? VoiceId { get; set; }

    private bool _inEchoGap;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public ReadAloudPlayer(ITextToSpeechService tts, IReadAloudSpeaker speaker, ILogger logger, DispatcherQueue ui)
    {
        _tts = tts;
        _speaker = speaker;
        _logger = logger;
        _ui = ui;

        // The timer comes from the UI dispatcher, so OnProgressTick runs on the UI thread, the
        // same thread the queued range callbacks mark chips on.
        _progressTimer = ui.CreateTimer();
        _progressTimer.Interval = KaraokeProgressTracker.PollInterval;
        _progressTimer.IsRepeating = true;
        _progressTimer.Tick += (_, _) => OnProgressTick();
    }

    public bool IsSupported => _tts.IsSupported;

    /// <summary>True when system speech exists — the Kid mode Read pill falls back to it when
    /// there's no Japanese TTS, so the kid's Read button always works (readable at the child's
    /// reading level, whatever the language). If the device's TTS engine went away since
    /// Warmup, every caller's existing status path shows the honest reason instead.</summary>
    public bool HasSpeech => _speaker.HasSpeech;

    /// <summary>True when the speech engine can hold an utterance in place and resume it.</summary>
    public bool SupportsPause => _tts.SupportsPause;

    /// <summary>Bumped by <see cref="Stop"/> on every navigation away — a remote "audio changed"
    /// sync checks it to know nothing is playing locally.</summary>
    public int Generation => _generation;

    /// <summary>Stops playback entirely and resets the highlight.</summary>
    public void Stop()
    {
        // Bumped first, so any range callback already queued with the old generation finds a
        // mismatch and does nothing.
        _generation++;
        _paused = false;
        _inEchoGap = false;
        // The page token is cancelled and dropped; _cts is cancelled but the reference is kept.
        _pageCts?.Cancel();
        _pageCts = null;
        _cts?.Cancel();
        _speaker.Stop();
        StopPump();
        // Only the last lit chip needs clearing, since Apply keeps at most one chip highlighted.
        if (_lastHighlightIndex >= 0 && _lastHighlightIndex < _highlightable.Count)
            _highlightable[_lastHighlightIndex].IsKaraokeHighlighted = false;
        _lastHighlightIndex = -1;
        // With an empty list, late ticks and callbacks touch no chips.
        _highlightable = Array.Empty<ReadingChar>();
    }

    /// <summary>Page-boundary skip: abandon the current page WITHOUT bumping the generation —
    /// the caller rides the same generation through to the next page's Play.</summary>
    public void SkipPage()
    {
        // Unlike Stop, the generation, the highlight list and the heard marks stay, so callbacks
        // queued for this session still land.
        _paused = false;
        _inEchoGap = false;
        _pageCts?.Cancel();
        _speaker.Stop();
        StopPump();
    }

    /// <summary>Hold the current read at its exact place (Japanese — silence keeps the dim
    /// overlay, so the page looks paused). Resume continues from that place.</summary>
    public void Pause()
    {
        // Without engine pause support this does nothing and _paused stays false.
        if (!SupportsPause) return;
        _paused = true;
        _speaker.Pause();
    }

    public void Resume()
    {
        _paused = false;
        _speaker.Resume();
    }

    /// <summary>Whole-page listen heard — every chip counts as said (Heard is cumulative).</summary>
    public static void MarkAllSpoken(IEnumerable<ReadingChar> chips)
    {
        // Only readable chips are set, and nothing is ever cleared here, so earlier heard marks
        // survive.
        foreach (var c in chips)
            if (c.IsReadable) c.IsSpoken = true;
    }

    /// <summary>New page/mode: clear kana spoken-dots AND the per-play highlight.</summary>
    public static void ResetHighlights(IEnumerable<ReadingChar> chips)
    {
        foreach (var c in chips)
        {
            c.IsKaraokeHighlighted = false;
            c.IsSpoken = false;
        }
    }

    private void OnProgressTick()
    {
        var status = _speaker.Status;
        // The volatile read pairs with the callback path, which reads the generation off the UI
        // thread; while Idle the highlight is left exactly where it was.
        if (Volatile.Read(ref _generation) == 0 || status == SpeechStatus.Idle) return;
        Apply(_tracker.Advance(_speaker.PositionSeconds, _speaker.TotalSeconds,
            EchoText(_highlightable), caretBoundary: status == SpeechStatus.Speaking));
    }

    /// <summary>"Heard" advances ONLY when the spoken window actually reached that chip (the
    /// utterance's own range-boundary callback) — NOT by the estimator's linear sweep, which
    /// credited 100% the instant a speed-up or a final flush inflated its reading; a page the
    /// kid only half heard got "mastered". A callback can fire on speaker before the tick
    /// loop's generation bump, so ride the same boundary as the highlight: only when speaking
    /// and still in the window the session was created for.</summary>
    private void OnUtteranceRangeSpoken(int start, int end)
    {
        // The generation is captured on the calling thread and checked again on the UI thread, so
        // a Stop between the two discards this range.
        var g = Volatile.Read(ref _generation);
        if (g == 0 || _speaker.Status != SpeechStatus.Speaking) return;
        _ui.TryEnqueue(() =>
        {
            if (Volatile.Read(ref _generation) != g) return;
            var hi = ReadSyncedKaraoke.HighlightFor(start, end, _highlightable);
            // Marks every readable chip up to hi and clears none; if HighlightFor returns -1,
            // nothing is marked.
            for (var i = 0; i < _highlightable.Count; i++)
                if (i <= hi && _highlightable[i].IsReadable) _highlightable[i].IsSpoken = true;
        });
    }

    private void Apply(KaraokeSample? sample)
    {
        var idx = ReadSyncedKaraoke.HighlightFor(sample, _highlightable, _lastHighlightIndex);
        if (idx != _lastHighlightIndex)
        {
            // The old chip is cleared before the new one is lit, so at most one chip is
            // highlighted at a time.
            if (_lastHighlightIndex >= 0 && _lastHighlightIndex < _highlightable.Count)
                _highlightable[_lastHighlightIndex].IsKaraokeHighlighted = false;
            if (idx >= 0 && idx < _highlightable.Count)
                _highlightable[idx].IsKaraokeHighlighted = true;
            _lastHighlightIndex = idx;
        }
        // Heard marks are left to the range callbacks (OnUtteranceRangeSpoken).
        // A null sample reports a fraction of 0.
        Report(sample?.Fraction ?? 0);
    }

    private void Report(double fraction)
    {
        // 1.1: this legacy page player is retired in favour of the +Add functional path —
        // the progress fractions it reported now go nowhere (callback null in the functional
        // path already; the field stays so any straggler compiles, then dies wholesale).
    }

    private void ResetProgressWindow() => _progressOffset = _progressSpan = 0;

    private void StopPump()
    {
        _progressTimer.Stop();
        // The null check guards the call before any tracker has been assigned.
        if (_tracker is not null) _tracker.UtteranceRangeSpoken -= OnUtteranceRangeSpoken;
    }

    /// <summary>
    /// Assignment replaces any earlier handler, so the tracker holds one subscriber at most.
    /// </summary>
    private void SubscribeBoundaries() => _tracker.UtteranceRangeSpoken = OnUtteranceRangeSpoken;
    private void UnsubscribeBoundaries() => _tracker.UtteranceRangeSpoken = null;

    /// <summary>The text the chips spell, as the voice speaks it.</summary>
    private static string EchoText(IReadOnlyList<ReadingChar> chips) => string.Concat(chips.Select(c => c.Text));
}
