namespace AlmeBex.Services;

/// <summary>
/// What the session profile shows in one <c>SessionReanalysisSplitButton</c> result region.
/// <c>Succeeded</c> distinguishes a successful run that lost to the incumbent and was
/// held back (<c>ScorePct &lt; PreviousScorePct</c>) from a failed run
/// (<c>ScorePct &gt; PreviousScorePct</c> is the usual failure shape, but a zero-
/// expected-letter session fails on the length guard with the scores reading
/// <c>0 &lt; 0</c>); a successful apply (adoption across both regions) sets
/// <c>ScorePct</c> to the adopted figure and <c>PreviousScorePct</c> to its old one,
/// so score motion always rendered consistently. <paramref name="WasHeldBack"/> is
/// <b>transitional (audit iii.9)</b> — see its member doc.
/// </summary>
/// <param name="Succeeded">
/// Whether the run produced a transcript. Standalone rather than implied by
/// <paramref name="ErrorMessage"/> being null, so <c>new(false, null, ...)</c> cannot
/// masquerade as success and trip the human message's own
/// <c>Debug.Assert</c>.
/// </param>
/// <param name="ErrorMessage">
/// Already mapped to human wording (never raw enum text — the file-level rule).
/// Null exactly when <paramref name="Succeeded"/> is true, non-null otherwise;
/// the message sits alongside <c>ScorePct == PreviousScorePct</c> so the result
/// region keeps showing the old figures beside it.
/// </param>
/// <param name="ScorePct">The first run's own score (0–100).</param>
/// <param name="PreviousScorePct">The saved score this run was compared against (0–100,
/// the same field as <paramref name="ScorePct"/>, so the two render consistently).</param>
/// <param name="WasHeldBack">
/// (audit iii.8) Retained for source compatibility: set where a held-back run was
/// rounded to 0% or fell behind the previous score — the custom X/13 tooltip
/// suppression for that case only, almost always a bad read on the learner’s part.
/// The handler already overrides <see cref="ScorePct"/> to
/// <see cref="PreviousScorePct"/> by then, so this no longer participates in
/// suppression at all; new code sets it only for completeness, until this member is
/// removed.
/// </param>
public readonly record struct SessionReanalysisOutcome(
    bool Succeeded,
    string? ErrorMessage,
    double ScorePct,
    double PreviousScorePct,
    bool WasHeldBack = false);
