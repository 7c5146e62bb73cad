using AlmeBex.Core.Oral;

namespace AlmeBex.Core.CloudBackend.Oral;

/// <summary>
/// The feedback items for one spoken attempt and the model that produced them.
/// </summary>
public sealed record OralFeedbackResult(
    IReadOnlyList<OralFeedbackItem> Items,
    string Model);
