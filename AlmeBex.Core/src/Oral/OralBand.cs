namespace AlmeBex.Core.Oral;

/// <summary>How one oral area measured.</summary>
public enum OralBand
{
    AboveRung,
    AtRung,
    BelowRung,
    NotApplicable,
}
