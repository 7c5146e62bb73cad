namespace AlmeBex.Core.Grading;

/// <summary>Taiwan MOE syllabus edition.</summary>
public enum MoeEdition
{
    Edition10,
}
