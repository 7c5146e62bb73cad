using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// One reading row as the Insights surface shows it — a single capture session or a
/// contiguous capture group (one read/listen that ran across several captures).
/// Counts and the headline figure come from here rather than from raw session
/// counts so a 9-page group no longer reads as nine separate readings, nine-times inflating
/// totals and nine entries in both personal bests.
///
/// Group-level metrics are derived from the pages at read time, never cached: rolling the
/// totals up mutably would put a second copy of the truth in the engine that has to be kept
/// in step with the chain edits. <see cref="AccuracyPct"/>/<see cref="WordsExpected"/> are
/// the sums of the scored pages' own <c>words_expected</c> — i.e. the same per-session
/// percentages aggregated, not a recomputation from raw counts.
/// </summary>
public sealed record ReadingTake(
    Guid? CaptureId,
    Guid? BookId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    double? AccuracyPct,
    int? WordsExpected,
    IReadOnlyList<SessionScore> Pages)
{
    /// <summary>How many captures/sessions make up this row — 1 for a singleton.</summary>
    public int PageCount => Pages.Count;

    /// <summary>How many of those pages produced a real word count (blurry ones didn't).</summary>
    public int ScoredPageCount => Pages.Count(static p => p.WordsExpected is >= 1);

    /// <summary>Whether this row stands for a merged group rather than one ordinary take.</summary>
    public bool IsGroup => PageCount > 1;

    /// <summary>
    /// A session id to key per-row UI state by — the opening page of the take. Greybox rows
    /// are keyed by session (the analysis is opened from one), so a group reports its first
    /// page's session: expanding it then shows that session's analysis, with the rest of the
    /// group one chain-toolbar step away (ContinuityChainModels).
    /// </summary>
    public Guid PrimarySessionId => Pages[0].SessionId;

    /// <summary>
    /// A group counts as an echo read if any one of its pages is, so a mixed group reports true.
    /// Any on an empty page list gives false, but PrimarySessionId still needs at least one page.
    /// </summary>
    public bool IsEchoRead => Pages.Any(static p => p.IsEchoRead);

    /// <summary>
    /// Worked out separately from IsEchoRead. One page has only one CaptureKind, but a group mixing
    /// echo and free-read pages reports both flags as true.
    /// </summary>
    public bool IsOralRead => Pages.Any(static p => p.IsOralRead);

    /// <summary>The display unit the group's echo reads were scored at, if any page was an echo read.</summary>
    public string? EchoUnit => Pages.FirstOrDefault(static p => p.IsEchoRead)?.EchoUnit;
}
