using System;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Voice;

/// <summary>One sample of the visible Echo line's karaoke progress.</summary>
public readonly record struct KaraokeSample(double Fraction, int HighlightIndex);

/// <summary>
/// Core-side state of the Echo line's synthetic karaoke highlight: the
/// rendered text, its language and speed rate are fixed for the line's
/// lifetime, and a pausable clock tracks how long the line has been spoken.
/// The session <see cref="Resume">resumes</see> the tracker whenever speech
/// starts and <see cref="Pause">pauses</see> it every time speech goes quiet.
/// </summary>
public sealed class KaraokeProgressTracker
{
    // The synthetic position never reaches the end on its own.
    private const double PositionCeiling = 0.99;

    // Minimum per-unit pacing for short lines, in milliseconds.
    private const double MinShortLineMsPerUnit = 50.0;

    private readonly string text;
    private readonly string language;
    private readonly double speedRate;
    private readonly int[] clusterBounds;
    private KaraokeTimingEstimator estimator;
    private long clockTicks;
    private long epochTicks;
    private bool paused = true;
    private bool opened;

    private KaraokeProgressTracker(string text, string language, double speedRate, long nowTicks)
    {
        this.text = text;
        this.language = language;
        this.speedRate = speedRate;
        // Computed once because the text is fixed for the line. The estimator shares the same
        // array.
        this.clusterBounds = KaraokeTimingEstimator.GraphemeClusterBounds(text);
        estimator = KaraokeTimingEstimator.Create(language, speedRate, clusterBounds);
        // Both marks start at creation and the tracker starts paused, so the first Resume skips
        // the wait before speech begins.
        clockTicks = nowTicks;
        epochTicks = nowTicks;
    }

    /// <summary>
    /// <see langword="true"/> once a real boundary seek has been admitted.
    /// Stays <see langword="true"/> for the rest of the line, even after a
    /// pause.
    /// </summary>
    public bool UsingRealBoundaries { get; private set; }

    /// <summary>How often the player samples the speaker's position.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>Told the spoken range (start, end offsets) when the voice reports one.</summary>
    public Action<int, int>? UtteranceRangeSpoken { get; set; }

    /// <summary>
    /// The highlight for the speaker's position: the spoken fraction (held under the end until
    /// the line finishes) and the cluster it falls in; null before the voice reports a length.
    /// </summary>
    public KaraokeSample? Advance(double positionSeconds, double totalSeconds, string spokenText, bool caretBoundary)
    {
        if (totalSeconds <= 0 || HighlightableCount == 0)
            return null;
        var fraction = Math.Clamp(positionSeconds / totalSeconds, 0, PositionCeiling);
        var index = Math.Min(HighlightableCount - 1, (int)(fraction * HighlightableCount));
        // Between words the caret sits on the last cluster reached, not the next one.
        if (!caretBoundary && index > 0 && fraction * HighlightableCount - index < 0.5)
            index--;
        return new KaraokeSample(fraction, index);
    }

    /// <summary>Number of highlightable clusters in the rendered text.</summary>
    public int HighlightableCount
    {
        get { return clusterBounds.Length; }
    }

    /// <summary>Stops the clock while speech is quiet.</summary>
    public void Pause(long nowTicks)
    {
        // Without this guard, a repeated Pause would move epochTicks forward and count quiet time
        // as spoken.
        if (paused) return;
        paused = true;
        epochTicks = nowTicks;
    }

    /// <summary>Restarts the clock, skipping the time spent paused.</summary>
    public void Resume(long nowTicks)
    {
        // Without this guard, a repeated Resume would add the same quiet span twice.
        if (!paused) return;
        paused = false;
        opened = true;
        // clockTicks is the start mark, pushed later by each quiet span. Example: created at 100,
        // resumed at 130 gives clock 130. Paused at 200 and resumed at 250 gives clock 180, so at
        // 260 the spoken time is 80.
        clockTicks += nowTicks - epochTicks;
    }
}

/// <summary>How a model download failure should be treated.</summary>
public readonly record struct ModelDownloadFailure(bool Unreachable, bool ShouldReport);

/// <summary>One entry of the platform's installed synthesis voices.</summary>
public sealed record PlatformVoiceInfo(string Name, string LanguageTag, bool NotInstalled, bool HighQuality, bool NetworkRequired);

/// <summary>
/// Quiet backoff for transient neural-model downloads. Future attempts may
/// retry after the cool-off; this keeps repeated network failures from
/// stealing focus or spamming the user.
/// </summary>
public sealed class ModelDownloadBackoff
{
    public static readonly TimeSpan UnreachableCoolOff = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RefusedCoolOff = TimeSpan.FromMinutes(1);

    private readonly object gate = new();
    private DateTimeOffset retryAfter;
    private bool retryPending;
    private bool failureReported;

    public void RecordSuccess()
    {
        lock (gate)
        {
            // default is DateTimeOffset.MinValue, so no wait remains after a success. All three
            // fields reset under one lock, so no caller sees a half-reset state.
            retryAfter = default;
            retryPending = false;
            failureReported = false;
        }
    }
}
