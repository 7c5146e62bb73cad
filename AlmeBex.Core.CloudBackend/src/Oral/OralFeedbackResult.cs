using AlmeBex.Core.Oral;

namespace AlmeBex.Core.CloudBackend.Oral;

/// <summary>
/// The feedback items for one spoken attempt and the model that produced them.
/// </summary>
public sealed record OralFeedbackResult(
    IReadOnlyList<OralFeedbackItem> Items,
    bool Available,
    string? Model = null)
{
    /// <summary>No feedback because the service could not be reached.</summary>
    public static OralFeedbackResult Empty { get; } = new([], false);
}
