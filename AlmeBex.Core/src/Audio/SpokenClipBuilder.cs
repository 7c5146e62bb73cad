namespace AlmeBex.Core.Audio;

/// <summary>
/// Accumulator for a spoken clip's samples and its transcript segments. Cross-platform — pure
/// C#, no Windows dependency.
/// </summary>
public sealed class SpokenClipBuilder
{
    public const double DefaultGapSeconds = 0.35;

    public const double DefaultContextSeconds = 2.5;

    /// <summary>One transcript segment's span. <c>Heard</c> is the transcript the preview
    /// actually showed — null when it showed nothing.</summary>
    public readonly record struct Segment(string Text, double Start, double End, string Heard = null)
    {
        /// <summary>
        /// Only a null Heard falls back to Text. An empty Heard still wins and shows as empty.
        /// </summary>
        public string TranscriptText => Heard ?? Text;
    }

    /// <summary>
    /// Starts at 0, and Clear does not reset it.
    /// </summary>
    public int SampleRate { get; private set; }

    public bool IsEmpty => _samples.Count == 0;

    /// <summary>The accumulated samples.</summary>
    public IReadOnlyList<float> Samples => _samples;

    public IReadOnlyList<Segment> Segments => _segments;

    private readonly List<float> _samples = [];
    private readonly List<Segment> _segments = [];

    private int _pending;

    /// <summary>Drops the accumulated clip — the same state the builder starts in.</summary>
    public void Clear()
    {
        _samples.Clear();
        _segments.Clear();
        // Also drops the pending count, so a cleared builder carries nothing into the next clip.
        _pending = 0;
    }

    /// <summary>
    /// Stores the transcript the preview heard for the segment at <paramref name="index"/>;
    /// an index outside the segments is ignored.
    /// </summary>
    public void SetHeard(int index, string heard)
    {
        // An out-of-range index returns without throwing, so a late preview result for a cleared
        // clip is harmless.
        if (index < 0 || index >= _segments.Count)
            return;
        // The list indexer returns a copy of the struct, so the updated copy must be written back.
        _segments[index] = _segments[index] with { Heard = heard };
    }

    /// <summary>The index the next segment takes.</summary>
    public int NextSegmentIndex => _segments.Count;
}
