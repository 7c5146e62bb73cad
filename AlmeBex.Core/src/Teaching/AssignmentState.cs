namespace AlmeBex.Core.Teaching;

/// <summary>Where an assignment stands, in the order the list shows its sections.</summary>
public enum AssignmentState
{
    InProgress,
    Queued,
    Done,
    Cancelled,
}
