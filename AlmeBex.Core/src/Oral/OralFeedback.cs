namespace AlmeBex.Core.Oral;

/// <summary>
/// One area's machine verdict, read from the evidence log:
/// the band the evidence showed and the evidence line under it.
/// </summary>
public sealed record OralFeedbackItem(
    OralFeedbackArea Area,
    OralBand Band,
    string Evidence);

/// <summary>
/// The teacher's decision on one area,
/// kept beside the machine reading and never overwriting it.
/// </summary>
public sealed record OralFeedbackOverride(
    OralFeedbackArea Area,
    OralBand Band,
    string OverriddenByName);

/// <summary>
/// One area's resolved fact: the machine band (or
/// <c>null</c> when the machine showed nothing), the evidence line
/// under that band when there is one, the teacher's decision (or
/// <c>null</c>), the effective band the verdict reports
/// (<c>null</c> when neither party showed anything) and whether
/// the teacher's decision corrected the machine.
/// </summary>
public sealed record OralAreaVerdict(
    OralFeedbackArea Area,
    OralBand? MachineBand,
    string? Evidence,
    OralBand? OverrideBand,
    string? OverriddenByName,
    OralBand? EffectiveBand,
    bool IsCorrected);
