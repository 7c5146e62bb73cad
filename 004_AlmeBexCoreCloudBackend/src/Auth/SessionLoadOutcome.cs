namespace AlmeBex.Core.CloudBackend.Auth;

public enum SessionLoadOutcome
{
    /// <summary>
    /// NotRead is value 0, so a default value reads as NotRead.
    /// </summary>
    NotRead,
    Found,
    Empty,
    Unreadable,
}

public enum SessionStoreHistory
{
    None,
    Saved,
    EndedByApp,
    DroppedByClient,
}
