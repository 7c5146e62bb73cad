namespace AlmeBex.Core.CloudBackend.Oral;

/// <summary>Scales per-area feedback from a spoken conversation's turn log.</summary>
public interface IOralFeedbackService
{
    Task<OralFeedbackResult> GetFeedbackAsync(OralFeedbackRequest request, CancellationToken ct = default);
}
