namespace AlmeBex.ViewModels;

/// <summary>Whether an oral session was free practice or an assessment.</summary>
public enum OralPracticeSessionType
{
    Practice,
    Assessment,
}
