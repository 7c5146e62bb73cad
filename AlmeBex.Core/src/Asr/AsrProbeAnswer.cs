namespace AlmeBex.Core.Asr;

/// <summary>A probe step's answer: yes, no, or not found out.</summary>
public enum AsrProbeAnswer
{
    Unknown,
    Yes,
    No,
}
