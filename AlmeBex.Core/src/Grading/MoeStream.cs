namespace AlmeBex.Core.Grading;

/// <summary>Taiwan MOE curriculum stream.</summary>
public enum MoeStream
{
    Standard,
}
