namespace AlmeBex.Services;

/// <summary>
/// A comparable pair of <see cref="IGpuReanalysisService.TryReanalyseAsync"/> outcomes,
/// shaped for the Apply flow's control decision: did this run do better than the one
/// already saved, on the surface the existing results screen already scores and
/// persists.
///
/// The two runs need not share a waveform. The Windows Recording Studio pins one pass
/// per mode, so replacing its audio intentionally invalidates the incumbent record
/// picked that region; Apply then compares this candidate with the incumbent's own
/// saved score. The live Session Result surface has no editable baseline and uses this
/// shape only to promote a held-back candidate.
/// </summary>
/// <param name="ScorePct">Index-aligned score, 0 to 100.</param>
/// <param name="WordsExpected">
/// Reference-letter count BEFORE any non-kana exemption — the same letters the badge
/// and review report measure against, so a tied word tally means the same achievement.
/// </param>
/// <param name="WordsCorrect">
/// Independently-counted correct letters, agreeing with the alignments to within
/// tolerance (see <see cref="SessionReanalysisResult.WordsCorrect"/>).
/// </param>
/// <param name="TranscriptText">
/// The run’s transcript, carried along so the one-shot caller can adopt the winner in
/// full. A live candidate is held back and promoted only after its user confirms; the Live Session Result
/// therefore does not discard its transcript after comparing scores.
/// </param>
public readonly record struct ReanalysisCandidate(
    double ScorePct,
    int WordsExpected,
    int WordsCorrect,
    string TranscriptText);
