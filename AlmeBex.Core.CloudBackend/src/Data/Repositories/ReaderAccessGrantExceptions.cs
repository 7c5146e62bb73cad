namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>An online-only action was tried while the Realtime socket is down.</summary>
public sealed class OfflineActionException()
    : InvalidOperationException("You're offline. Retry when the connection is back.");

/// <summary>The server refused a reader access grant action for the signed-in account.</summary>
public sealed class ReaderAccessGrantPermissionDeniedException(string message) : InvalidOperationException(message);

/// <summary>The admin grant call timed out; the grant may or may not have been made.</summary>
public sealed class AdminGrantTimeoutException(string message, Exception inner) : TimeoutException(message, inner);
