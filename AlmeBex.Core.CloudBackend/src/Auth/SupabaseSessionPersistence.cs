using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Gotrue;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.Security;
using System.Text.Json;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// A licence's restore environment. No named licence forms any longer — a paid family is covered
/// by its Apple subscription — so the row is surfaced only as
/// <see cref="LicenceEnvironment.AppleEnvironment"/>.
/// </summary>
[Supabase.Postgrest.Attributes.Table("licenses")]
internal class SupabaseLicenceEnvironmentRow : Supabase.Postgrest.Models.BaseModel
{
    /// <summary>The family (groupId) whose cover this reports.</summary>
    [Supabase.Postgrest.Attributes.Column("family_id")] public Guid FamilyId { get; set; }

    /// <summary>Apple's DEVICE class — <c>Production</c> / <c>Sandbox</c>.</summary>
    [Supabase.Postgrest.Attributes.Column("apple_environment")] public string? AppleEnvironment { get; set; }
}

/// <summary>
/// App-backed session persistence. supabase-csharp drives it synchronously, so it blocks briefly
/// on the keychain's async calls — <c>LoadSessionTask</c> runs on the thread pool, never the UI
/// thread, so nothing is frozen.
///
/// Goes through <see cref="SessionStoreLedger"/>: a session is verified by the proxy before
/// it is stored, a store is verified by read-back, and a failed destroy is retried off the caller.
/// </summary>
public sealed partial class SupabaseSessionPersistence : Supabase.Gotrue.Interfaces.IGotrueSessionPersistence<Session>
{
    private const string SessionKey = "supabase.session";

    /// <summary>
    /// Session JSON uses camelCase names; this one instance is shared by every reader of this
    /// field.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly ISecretStore _store;
    private readonly ILogger<SupabaseSessionPersistence> _logger;
    /// <summary>
    /// volatile because the flag is set by the composition root and read inside the auth-state
    /// reactor, which may run on another thread.
    /// </summary>
    private volatile bool _preserveOnGotrueDestroy;
    /// <summary>
    /// Set only by the reactor callback in this constructor, and never cleared here.
    /// </summary>
    private volatile bool _suppressedADestroy;
    private readonly SessionStoreLedger _ledger;
    /// <summary>
    /// Null until the constructor assigns it; LaunchLoad reads null as Proven.
    /// </summary>
    private SessionLaunchLoad? _launchLoad;

    /// <summary>
    /// Keep the stored session across a gotrue-driven destroy (during <c>InitializeAsync</c>).
    ///
    /// The ledger is the unconditional floor: its auth challenges — 401 from
    /// <c>/auth/v1/user</c>, <c>invalid_grant</c> and friends on <c>/auth/v1/token</c> — are
    /// untouchabkle before any flag, present or future, can be consulted. The decoded exp date
    /// and the concurrent-foreign-writer probe are redundant with it.
    ///
    /// This flag is retained unchanged because it blankets one more condition: any destroy gotrue
    /// decides on before the network is even up (during Supabase's InitializeAsync). That blanket
    /// is what knowingly covers the token endpoint's opaque responses for an unnamed ledger (a
    /// 400/502 VALIDATION error); deciding it outside startup is not done here. A null result
    /// <i>during load</i> is not trusted from gotrue regardless — the ledger reads the row
    /// directly and repairs the key; see <see cref="GetSession"/>.
    /// </summary>
    public bool PreserveOnGotrueDestroy
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        set => _preserveOnGotrueDestroy = value;
    }

    /// <summary>
    /// A destroy gotrue attempted and the preserve predicate refused. Read it against
    /// <see cref="LaunchLoad"/> — preserving on a Proven load is expected; on a Blocked load it is
    /// the thing the ledger exists to prevent.
    /// </summary>
    public bool SuppressedADestroy => _suppressedADestroy;

    /// <summary>
    /// The ledger's last classification report. <see cref="SessionLoadOutcome.Blocked"/> means it
    /// refused the session and a destroy blesses it — which is what the composition root needs to
    /// tell a genuine sign-out from a launch that could not establish proof.
    /// </summary>
    public SessionLaunchLoad LaunchLoad => _launchLoad ?? SessionLaunchLoad.Proven;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SupabaseSessionPersistence(
        ISecretStore store,
        ILogger<SupabaseSessionPersistence>? logger = null,
        SessionStoreLedger? ledger = null)
    {
        _store = store;
        // A missing logger becomes NullLogger, so the logging calls below need no null checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SupabaseSessionPersistence>.Instance;

        // The ledger's store-read is the single store-state source. Gotrue's use of this
        // persistence is NEVER the reason the session ends up deleted — either a drive-initiated call
        // (a 401 we wanted, a sign-out we made) or an unexplained onAuthStateChanged (thrown away).
        _ledger = ledger ?? new SessionStoreLedger(store, TimeProvider.System, initialSession: ReadStoredSession);
        // Assigned after construction, so this provider also replaces the one on a ledger passed
        // in.
        _ledger.IdentityProvider = SessionStoreLedger.ProtectedIdentityProvider(_store);
        // A failed repair write is logged and swallowed, so it never propagates back into the
        // ledger's repair path.
        _ledger.StoreRepair = repaired => { try { StoreSession(repaired); } catch (Exception e) { _logger.LogWarning(e, "Ledger store repair failed"); } };
        // The flag is read on every auth-state event, so setting PreserveOnGotrueDestroy after
        // construction still takes effect. While it is set, the destroy is only recorded.
        SessionStoreLedger.WireAuthStateReactor(_ledger, () =>
        {
            if (_preserveOnGotrueDestroy) { _suppressedADestroy = true; return; }
            _ledger.DestroySession();
        });
        // Starting value; NoteLaunchLoad overwrites it once a load is classified.
        _launchLoad = SessionLaunchLoad.Proven;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveSession(Session session)
    {
        // Failures are logged, not thrown, so gotrue's save path is never interrupted by a store
        // error.
        try { _ledger.UpdateSession(session); }
        catch (Exception e) { _logger.LogWarning(e, "Failed to save Supabase session"); }
    }

    /// <summary>Gotrue's restore: the stored session, when the ledger proves it.</summary>
    public Session? LoadSession()
    {
        var (session, outcome) = _ledger.Load();
        NoteLaunchLoad(outcome);
        return session;
    }

    /// <summary>Passes gotrue's auth-state changes to the ledger.</summary>
    public void OnAuthStateChanged(Constants.AuthState state) => _ledger.OnAuthStateChanged(state);

    private Session? ReadStoredSession() =>
        _store.Get(SessionKey) is { Length: > 0 } json ? JsonSerializer.Deserialize<Session>(json, SerializerOptions) : null;

    private void StoreSession(Session session) => _store.Set(SessionKey, JsonSerializer.Serialize(session, SerializerOptions));

    /// <summary>Drive-initiated sign-out only. (No-op while Blocked: the ledger throws
    /// <see cref="SessionStoreException"/>, caught by the caller).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DestroySession() => _ledger.DestroySession();

    /// <summary>A <c>REVOKED</c> review — the server confirmed this install is gone.
    /// Unconditional by the same mechanism that makes SignOut work: the call can only be made
    /// holding proof. Not reachable for a transient cause. (No-op while Blocked.)</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ForceDestroySession() => _ledger.ProveSignOut();

    /// <summary>
    /// A direct clear — reserved for proven terminal states: a definitive auth
    /// challenge (401 / invalid_grant / token-ref) and the confirmed identity-mismatch
    /// cross-user clear. Never a gotrue put, torn edit or read error.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Clear()
    {
        // Errors are logged here, unlike DestroySession, which lets the ledger's exception reach
        // the caller.
        try { _ledger.DestroySession(); }
        catch (Exception e) { _logger.LogWarning(e, "Failed to clear Supabase session"); }
    }

    /// <summary>
    /// Maintains the pre-Ledger <c>ark</c> half-state's launch half-state — which launches still had to run
    /// Session-only inference.
    ///
    /// Before the ledger this was an explicit "the broad path is gone" marker. The ledger is the
    /// store-state source now and is never triggered by anything but its own store read, so there
    /// is no broad path to leave behind.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void NoteLaunchLoad(SessionLoadOutcome outcome)
    {
        // Recorded for every outcome; only a Proven load goes on to clear the legacy marker.
        _launchLoad = outcome.ToSessionLaunchLoad(_ledger.History);
        if (outcome == SessionLoadOutcome.Proven)
        {
            // ark half-state: a store from before this build may still carry the pre-Ledger
            // privileged-frame marker. Clear it once, now that the session is proven real on this
            // device — only ever alongside a real session, so the boundary cost is one launch.
            SessionStoreLedger.ClearLegacyPrivilegedMarker(_store, _logger);
        }
    }
}
