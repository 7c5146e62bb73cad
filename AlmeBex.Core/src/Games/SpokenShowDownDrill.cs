/*
 * Defines what a Show Down word-list run keeps for each card. WordListItemOutcome rows carry the
 * target text, what was said, alignment and tone scores, clip bounds and a verdict, plus an
 * optional WordListCardAdjustment that keeps the earlier values beside the new clip bounds.
 * WordListActivityDetails holds shared Web-default JSON options and a private envelope that wraps
 * the rows under "items". WordListItemSpan maps a card to an inclusive character range, so Start 5
 * with Count 3 gives Last 7.
 */
namespace AlmeBex.Core.Games;

/// <summary>The finished run's headline totals.</summary>
public readonly record struct SpokenRunTotals(
    int Expected, int Correct, int Missed, int Substituted, int Inserted,
    double ScorePct);

/// <summary>
/// The explicit properties replace the generated ones so the short JSON names apply, while Text and
/// ExpectedTone are read-only aliases left out of the JSON.
/// </summary>
public sealed record WordListToneIssue(string Ch, int Expected, int Detected)
{
    [System.Text.Json.Serialization.JsonPropertyName("ch")]
    public string Ch { get; init; } = Ch;

    [System.Text.Json.Serialization.JsonPropertyName("expected")]
    public int Expected { get; init; } = Expected;

    [System.Text.Json.Serialization.JsonPropertyName("detected")]
    public int Detected { get; init; } = Detected;

    /// <summary>The character, under the name the narration uses; not stored.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Text => Ch;

    /// <summary>The expected tone, under the name the narration uses; not stored.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ExpectedTone => Expected;
}

/// <summary>
/// Each property is pinned to a fixed snake_case JSON name, and HasClip and HeardSyllables are
/// never written, so a round trip returns HeardSyllables as an empty list.
/// </summary>
public sealed record WordListItemOutcome
{
    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public required string Text { get; init; }

    /// <summary>
    /// Pinyin and Said default to empty strings, so they stay non-null when missing from the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("pinyin")]
    public string Pinyin { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("said")]
    public string Said { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("alignment_pct")]
    public double AlignmentPct { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("points")]
    public int Points { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("correct")]
    public bool Correct { get; init; }

    /// <summary>
    /// This is nullable so that "no tone score" stays distinct from a score of 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("tone_pct")]
    public double? TonePct { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("tone_issues")]
    public IReadOnlyList<WordListToneIssue>? ToneIssues { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("clip_start")]
    public double? ClipStart { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("clip_end")]
    public double? ClipEnd { get; init; }

    /// <summary>
    /// Both ends must be present and the end must be strictly later: 1.2 to 1.2 gives false, as
    /// does a missing end.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasClip => ClipStart is { } s && ClipEnd is { } e && e > s;

    [System.Text.Json.Serialization.JsonPropertyName("line")]
    public int? LineNumber { get; init; }

    /// <summary>How the take was judged as a whole.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("verdict")]
    public CardVerdict? Verdict { get; init; }

    /// <summary>The heard syllables, in order, each set against its target.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<SyllableHit> HeardSyllables { get; init; } = [];

    /// <summary>
    /// When set, this keeps the card's earlier clip, said text, alignment, points, correctness and
    /// tone results beside the new start and end seconds.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("adjust")]
    public WordListCardAdjustment? Adjustment { get; init; }
}

/// <summary>
/// The fields prefixed with o_ hold the values from before AdjustedAt, so the earlier judgement can
/// still be read from the stored JSON.
/// </summary>
public sealed record WordListCardAdjustment
{
    [System.Text.Json.Serialization.JsonPropertyName("start")]
    public double StartSec { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("end")]
    public double EndSec { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("at")]
    public DateTimeOffset AdjustedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_start")]
    public double OriginalStartSec { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_end")]
    public double OriginalEndSec { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_said")]
    public string OriginalSaid { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("o_pct")]
    public double OriginalAlignmentPct { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_points")]
    public int OriginalPoints { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_correct")]
    public bool OriginalCorrect { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_tone_pct")]
    public double? OriginalTonePct { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("o_tone_issues")]
    public IReadOnlyList<WordListToneIssue>? OriginalToneIssues { get; init; }
}

/// <summary>Per-run cards serialised into one <c>ActivityLog.Details</c> blob.</summary>
public static class WordListActivityDetails
{
    /// <summary>
    /// Web defaults use camelCase naming and case-insensitive reading, though the JsonPropertyName
    /// attributes fix the names of every property they mark.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>JSON object with an <c>"items"</c> property -- the Show Down
    /// run's per-card rows.</summary>
    private sealed class ItemsEnvelope
    {
        /// <summary>
        /// The "items" array holds the run's WordListItemOutcome rows, one object per card.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<WordListItemOutcome> Items
        {
            get => field;
            set => field = value;
        }
    }
}

/// <summary>An inclusive char range (<see cref="Start"/>..<see cref="Last"/>) that a
/// <see cref="WordListItemOutcome"/> occupies in the all-cards text.</summary>
public readonly record struct WordListItemSpan(int Start, int Count)
{
    /// <summary>The card's LAST char index. (<c>Start + Count</c> is
    /// the first char OUTSIDE the card.)</summary>
    public int Last => Start + Count - 1;
}
