namespace AlmeBex.Core.Oral;

/// <summary>
/// The feedback policy of the Marking summary: the four fixed
/// pronunciation areas.
/// </summary>
public static class OralFeedbackPolicy
{
    /// <summary>
    /// The four fixed feedback areas read from the evidence log,
    /// in the order the written Feedback card presents them.
    /// </summary>
    public static readonly IReadOnlyList<OralFeedbackArea> Areas =
    [
        OralFeedbackArea.VowelLength,
        OralFeedbackArea.ConsonantEnding,
        OralFeedbackArea.ShapeKnown,
        OralFeedbackArea.ShapeFairlyKnown,
    ];
}
