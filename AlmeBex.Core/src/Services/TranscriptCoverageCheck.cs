using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>
/// Builds a token-level timeline of a transcript from its <see cref="TranscriptSegment"/> timings,
/// so "where did the recording stop?" is a binary search instead of a scan of the raw response.
/// Tokens are whatever the transcriber emitted (words for Scribe, roughly-word subword tokens for
/// whisper.cpp); the timeline is only used for relative comparisons against itself.
/// </summary>
public sealed class TranscriptTimeline
{
    /// <summary>
    /// Every timeline query goes through these three arrays, so the constructor stays private and
    /// callers never build one half-filled.
    /// </summary>
    private readonly IReadOnlyList<TranscriptSegment> segments;
    private readonly int[] segmentTokens;
    /// <summary>
    /// Running token totals whose last entry is the whole transcript's count; an empty array would
    /// make TokenCount throw.
    /// </summary>
    private readonly int[] cumulative;

    private TranscriptTimeline(IReadOnlyList<TranscriptSegment> segments, int[] segmentTokens, int[] cumulative)
    {
        this.segments = segments;
        this.segmentTokens = segmentTokens;
        this.cumulative = cumulative;
    }

    public int TokenCount => this.cumulative[this.cumulative.Length - 1];

    /// <summary>When the recording ends — the start time of the final segment that has audio.</summary>
    public TimeSpan End => this.segments[this.segments.Count - 1].Start;

    /// <summary>
    /// End reads the last segment, so a timeline with zero segments cannot be asked when the
    /// recording ends.
    /// </summary>
    public int SegmentCount => this.segments.Count;
}

/// <summary>
/// Whether a transcript is missing its <b>middle</b> while its beginning and end were both captured.
/// </summary>
public sealed record TranscriptCoverageVerdict(bool StoppedEarly, int PagesHeard, int PagesTurnedTo, TimeSpan? HeardUntil)
{
    /// <summary>
    /// StoppedEarly is false, so code that checks only that flag treats an unchecked transcript as
    /// complete; the null HeardUntil tells the two cases apart.
    /// </summary>
    public static readonly TranscriptCoverageVerdict NotEvaluated = new TranscriptCoverageVerdict(
        StoppedEarly: false, PagesHeard: 0, PagesTurnedTo: 0, HeardUntil: null);
}

/// <summary>
/// Answers: <b>did this transcript cover where it is supposed to cover?</b>
/// </summary>
public static class TranscriptCoverageCheck
{
    /// <summary>
    /// Minimum unheard time for a gap to count as missing audio.
    /// </summary>
    public static readonly TimeSpan MinUnheardTime = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Minimum unheard fraction of the recording, so the bar scales with the recording length.
    /// </summary>
    public const double MinUnheardFraction = 0.25;

    /// <summary>
    /// Minimum unheard <i>pages</i> for a book with a per-page timing plan.
    /// </summary>
    public const int MinUnheardPages = 2;

    /// <summary>
    /// Minimum unheard pages for a book <b>without</b> a timing plan.
    /// </summary>
    public const int MinUnheardPagesWithoutTimings = 3;

}
