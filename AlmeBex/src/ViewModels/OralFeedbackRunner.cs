/*
 * Requests feedback on a session's turns, stores available results through the repository, and
 * returns the result unchanged.
 */
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

public static class OralFeedbackRunner
{
  public static async Task<OralFeedbackResult> GenerateAndCacheAsync(
    OralSession session,
    string uiLanguage,
    string? pageText,
    IReadOnlyList<OralTurn> turns,
    IOralFeedbackService feedback,
    IOralSessionRepository oral,
    CancellationToken ct)
  {
    // Session language overrides the UI language; a missing level label or page text is sent as an
    // empty string.
    var result = await feedback.GetFeedbackAsync(new OralFeedbackRequest(
      session.Language ?? uiLanguage,
      uiLanguage,
      session.Rung,
      session.LevelLabel ?? "",
      pageText ?? "",
      session.IsPicture,
      turns.Select(t => (t.IsJas, t.Text)).ToList()), ct);

    // Only an available result is stored with the session; otherwise nothing is written.
    if (result.Available)
      await oral.SaveFeedbackAsync(session.Id, result.Items, result.Model ?? "", ct);

    return result;
  }
}
