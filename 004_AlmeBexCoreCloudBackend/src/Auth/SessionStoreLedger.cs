using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// What a launch found when restoring the session, paired with the store's
/// history at that moment.
/// </summary>
public readonly record struct SessionLaunchLoad(
    SessionLoadOutcome Outcome,
    SessionStoreHistory History)
{
    /// <summary>The <c>eventName</c> the trace record carries for this load.</summary>
    public const string EventName = "auth.restore";

    /// <summary>Whether the store itself is what a restore found missing.</summary>
    public bool IsLost => Outcome is SessionLoadOutcome.FileMissing or SessionLoadOutcome.FileVanished;
}

/// <summary>
/// Persists the session store's lifecycle history in a file beside the store.
/// </summary>
public sealed class SessionStoreLedger
{
    /// <summary>The file beside the session store that carries the history.</summary>
    public const string FileName = "session-store-history";

    private readonly string _path;
    private readonly ILogger _logger;
    /// <summary>
    /// This lock object is private, so no code outside the class can take this lock.
    /// </summary>
    private readonly object _gate = new();
    private SessionStoreHistory? _last;

    /// <summary>
    /// Creates the ledger over the file beside the store's.
    /// </summary>
    public SessionStoreLedger(string path, ILogger? logger = null)
    {
        // A null, empty or whitespace-only path throws here, so _path always holds non-blank text.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        // Without a logger, messages go to NullLogger and are discarded, so logging calls need no
        // null check.
        _logger = logger ?? NullLogger.Instance;
    }
}
