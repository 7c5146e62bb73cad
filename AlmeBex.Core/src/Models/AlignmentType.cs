namespace AlmeBex.Core.Models;

/// <summary>How one reference character fared against what was said.</summary>
public enum AlignmentType
{
    Match,
    Missed,
    Substituted,
    Inserted,
}
