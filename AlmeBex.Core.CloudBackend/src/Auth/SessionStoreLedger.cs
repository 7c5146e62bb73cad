using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Supabase.Gotrue;
using AlmeBex.Core.Security;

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

    public static SessionLaunchLoad Proven { get; } = new(SessionLoadOutcome.Proven, SessionStoreHistory.Saved);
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

    /// <summary>
    /// Creates the ledger over the session store itself: the history is kept in the store under
    /// <see cref="FileName"/>, and <paramref name="initialSession"/> reads the stored session back.
    /// </summary>
    public SessionStoreLedger(ISecretStore store, TimeProvider time, Func<Session?> initialSession, ILogger? logger = null)
    {
        _path = "";
        _store = store;
        _time = time;
        _readSession = initialSession;
        _logger = logger ?? NullLogger.Instance;
    }

    private const string SessionKey = "supabase.session";
    private const string IdentityKey = "supabase.session.identity";
    private const string LegacyPrivilegedMarkerKey = "supabase.session.privileged";

    private readonly ISecretStore? _store;
    private readonly TimeProvider _time = TimeProvider.System;
    private readonly Func<Session?>? _readSession;
    private Action? _authStateReactor;
    private SessionLoadOutcome _outcome;

    /// <summary>The auth user id the stored session belongs to, as the protected store last recorded it.</summary>
    public Func<string?>? IdentityProvider { get; set; }

    /// <summary>Writes a session into the store; the ledger calls it to store and, after a failed read-back, to repair.</summary>
    public Action<Session>? StoreRepair { get; set; }

    public SessionLoadOutcome Outcome => _outcome;

    public SessionStoreHistory History
    {
        get { lock (_gate) return _last ??= ReadHistory(); }
    }

    /// <summary>Reads the stored session and classifies it; a blocked or unreadable session is not handed out.</summary>
    public (Session? Session, SessionLoadOutcome Outcome) Load()
    {
        lock (_gate)
        {
            var history = _last ??= ReadHistory();
            Session? session;
            try { session = _readSession?.Invoke(); }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Stored session is unreadable");
                return (null, _outcome = SessionLoadOutcome.Unreadable);
            }
            if (session is null)
            {
                _outcome = history switch
                {
                    SessionStoreHistory.Saved => SessionLoadOutcome.FileVanished,
                    SessionStoreHistory.DroppedByClient => SessionLoadOutcome.FileMissing,
                    _ => SessionLoadOutcome.Empty,
                };
                return (null, _outcome);
            }
            var owner = IdentityProvider?.Invoke();
            var foreign = owner is not null && session.User?.Id is { } id && !string.Equals(owner, id, StringComparison.OrdinalIgnoreCase);
            _outcome = history == SessionStoreHistory.EndedByApp || foreign ? SessionLoadOutcome.Blocked : SessionLoadOutcome.Proven;
            if (_outcome == SessionLoadOutcome.Blocked)
                _logger.LogWarning("Stored session refused (history {History}, foreign {Foreign})", history, foreign);
            return (_outcome == SessionLoadOutcome.Proven ? session : null, _outcome);
        }
    }

    /// <summary>Stores a session gotrue saved (sign-in or refresh), verified by read-back.</summary>
    public void UpdateSession(Session session)
    {
        lock (_gate)
        {
            StoreRepair?.Invoke(session);
            if (_readSession?.Invoke()?.AccessToken != session.AccessToken)
            {
                _logger.LogWarning("Session store read-back did not match; writing it again");
                StoreRepair?.Invoke(session);
            }
            if (session.User?.Id is { } id) _store?.Set(IdentityKey, id);
            _outcome = SessionLoadOutcome.Proven;
            WriteHistory(SessionStoreHistory.Saved);
        }
    }

    /// <summary>Ends the stored session. Refused while the stored session is blocked.</summary>
    public void DestroySession()
    {
        lock (_gate)
        {
            if (_outcome == SessionLoadOutcome.Blocked)
                throw new SessionStoreException("The stored session is blocked; only a proven sign-out clears it.");
            Clear(SessionStoreHistory.EndedByApp);
        }
    }

    /// <summary>Ends the stored session unconditionally: the caller holds proof that it is gone.</summary>
    public void ProveSignOut()
    {
        lock (_gate) Clear(SessionStoreHistory.EndedByApp);
    }

    /// <summary>
    /// Gotrue reported a sign-out. One the app made has already ended the store; any other leaves
    /// the decision to the reactor wired by <see cref="WireAuthStateReactor"/>.
    /// </summary>
    public void OnAuthStateChanged(Constants.AuthState state)
    {
        if (state != Constants.AuthState.SignedOut || History == SessionStoreHistory.EndedByApp) return;
        lock (_gate) WriteHistory(SessionStoreHistory.DroppedByClient);
        _authStateReactor?.Invoke();
    }

    public static void WireAuthStateReactor(SessionStoreLedger ledger, Action onGotrueDestroy) =>
        ledger._authStateReactor = onGotrueDestroy;

    public static Func<string?> ProtectedIdentityProvider(ISecretStore store) => () => store.Get(IdentityKey);

    /// <summary>Removes the marker older builds kept beside the session.</summary>
    public static void ClearLegacyPrivilegedMarker(ISecretStore store, ILogger logger)
    {
        try { store.Remove(LegacyPrivilegedMarkerKey); }
        catch (Exception e) { logger.LogWarning(e, "Failed to clear the legacy session marker"); }
    }

    private void Clear(SessionStoreHistory history)
    {
        _store?.Remove(SessionKey);
        _store?.Remove(IdentityKey);
        _outcome = SessionLoadOutcome.Empty;
        WriteHistory(history);
    }

    private SessionStoreHistory ReadHistory()
    {
        var text = _store is not null ? _store.Get(FileName) : File.Exists(_path) ? File.ReadAllText(_path) : null;
        return Enum.TryParse<SessionStoreHistory>(text?.Split(' ')[0], out var history) ? history : SessionStoreHistory.None;
    }

    private void WriteHistory(SessionStoreHistory history)
    {
        _last = history;
        var text = $"{history} {_time.GetUtcNow():O}";
        try
        {
            if (_store is not null) _store.Set(FileName, text);
            else File.WriteAllText(_path, text);
        }
        catch (Exception e) { _logger.LogWarning(e, "Failed to record the session store history"); }
    }
}
