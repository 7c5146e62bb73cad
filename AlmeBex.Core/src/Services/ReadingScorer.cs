/*
 * Tallies alignment entries by kind into a score summary; only matches whose said text equals the
 * expected text count as correct, and insertions are reported but never lower the score.
 */
using System.Diagnostics.CodeAnalysis;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>
/// Summarizes an alignment against the book's captured OCR reference (the source of truth) into the
/// score + error counts.
/// </summary>
[Obsolete("Use WholeBookAligner.Align — this ignores language, skipped pages and read spans.")]
public class ReadingScorer
{
    public ReadingScoreSummary Summarize(IEnumerable<CharAlignment> alignments)
    {
        ArgumentNullException.ThrowIfNull(alignments);

        // Other sequences are materialized once because the four counts each enumerate the list.
        var list = alignments as List<CharAlignment> ?? alignments.ToList();
        var correct = list.Count(static a => a.Kind == AlignmentType.Match && a.Said == a.Expected);
        var missed = list.Count(static a => a.Kind == AlignmentType.Missed);
        var substituted = list.Count(static a => a.Kind == AlignmentType.Substituted);
        var inserted = list.Count(static a => a.Kind == AlignmentType.Inserted);
        var expected = correct + missed + substituted;
        // For example 6 correct, 1 missed and 1 substituted gives 75.0; no expected units scores
        // 100.
        var scorePct = expected == 0 ? 100.0 : 100.0 * correct / expected;
        return new ReadingScoreSummary(expected, correct, missed, substituted, inserted, scorePct);
    }
}

public readonly record struct ReadingScoreSummary(
    int Expected,
    int Correct,
    int Missed,
    int Substituted,
    int Inserted,
    double ScorePct);
