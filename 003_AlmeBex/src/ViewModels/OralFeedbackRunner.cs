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
    // Turns are normalized before sending, so the service sees the same shape the feedback view
    // uses.
    var result = await feedback.GenerateAsync(new OralFeedbackRequest(
      session.Lang,
      uiLanguage,
      pageText,
      session.SchemaVersion,
      turns.Select(FeedbackView.NormalizeTurn).ToList()), ct);

    // Only a non-null result is stored with the session; otherwise nothing is written.
    if (result is not null)
      await oral.SetFeedbackAsync(session.Id, result.Feedback, ct);

    // A null result reaches the caller as a "Timed out" result flagged false.
    return result ?? new OralFeedbackResult("Timed out", false);
  }
}
