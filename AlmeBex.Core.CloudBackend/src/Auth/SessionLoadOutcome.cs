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
    /// <summary>A stored session was read and nothing the ledger knows speaks against it.</summary>
    Proven,
    /// <summary>A session is stored but the ledger refused it: the app ended it, or it belongs to another account.</summary>
    Blocked,
    /// <summary>No session is stored although the client last dropped it rather than the app ending it.</summary>
    FileMissing,
    /// <summary>No session is stored although the ledger last saved one.</summary>
    FileVanished,
}

public enum SessionStoreHistory
{
    None,
    Saved,
    EndedByApp,
    DroppedByClient,
}

public static class SessionLoadOutcomeExtensions
{
    public static SessionLaunchLoad ToSessionLaunchLoad(this SessionLoadOutcome outcome, SessionStoreHistory history = SessionStoreHistory.None) =>
        new(outcome, history);
}

/// <summary>A destroy the ledger refuses while the stored session is blocked.</summary>
public sealed class SessionStoreException(string message) : Exception(message);
