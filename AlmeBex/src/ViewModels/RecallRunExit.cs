namespace AlmeBex.ViewModels;

/// <summary>How a recall run ended.</summary>
public enum RecallRunExit
{
    Completed,
    LeftMidway,
}
