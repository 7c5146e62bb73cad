namespace AlmeBex.Core.Oral;

/// <summary>
/// The oral ladder's rungs. Sent to the feedback function and stored as the integer value, so the
/// order is fixed.
/// </summary>
public enum OralRung
{
    GettingAround,
    Picture,
    Read,
    Listen,
    Photo,
    Exam,
}
