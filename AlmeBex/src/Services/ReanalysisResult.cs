using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Services;

/// <summary>
/// The temp-model re-run result for <see cref="IGpuReanalysisService.TryReanalyseAsync"/>:
/// one session scored under the device-chosen runtime path's model pair, in the same shapes
/// the live session surface already shows (the EF entity is private to the data project, so
/// the service hands back its own contract).
/// </summary>
/// <param name="ScorePct">Index-aligned score, 0 to 100.</param>
/// <param name="WordsExpected">
/// Reference-letter count BEFORE any non-kana exemption — the same count the live surface
/// badges on, so the Session Result distinguishes perfect (13/13) from exempt (0/0)
/// and both from ordinary passes ("N/57") consistently after an Apply.
/// </param>
/// <param name="WordsCorrect">
/// The number of letters counted correct INDEPENDENTLY of <paramref name="ScorePct"/> — the
/// same alignment walk the badges count during a live session
/// (<see cref="AlmeBex.Core.Services.DrillScoring.CountWords"/>), rather than the badge formula applied to
/// the scorer's percentage. The two agree for the scorers shipped today (their percentage
/// rounds this count over the expected one), but only this count keeps that promise if a
/// future scorer brings its own percentage — and it is what an Apply adoption persists to
/// the learner’s record.
/// </param>
/// <param name="TranscriptText">Raw transcript text line, for the results card.</param>
/// <param name="Alignments">Per-character alignment rows for the results transcript.</param>
/// <param name="Verdict">
/// How this re-run compares with the saved result.
/// 
/// <para>
/// Every field defaults to the beaten-it case: a result is only ever constructed where the
/// service decided this run beat the incumbent's own score, so a shape that forgets to
/// name its case still reads as that.
/// </para>
/// </param>
public readonly record struct ReanalysisResult(
    double ScorePct,
    int WordsExpected,
    int WordsCorrect,
    string TranscriptText,
    IReadOnlyList<CharAlignment> Alignments,
    ReanalysisVerdict Verdict = default)
{
    /// <summary>
    /// Whether this run lost to the incumbent and its transcript was held back rather
    /// than applied. Derived from <see cref="Verdict"/> (iii.1): there used to be a
    /// sibling flag the result could contradict itself with.
    /// </summary>
    public bool WasHeldBack => Verdict == ReanalysisVerdict.HeldBackForUserConfirmation;
}
