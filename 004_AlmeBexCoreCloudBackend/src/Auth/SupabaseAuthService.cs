using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase.Gotrue;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;
using Supabase;
using Supabase.Postgrest.Exceptions;
using Postgrest = Supabase.Postgrest;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.Auth;

public sealed partial class SupabaseAuthService : IAuthService, ICurrentFamilyContext, IDisposable
{
    private readonly Supabase.Client _supabase;
    private readonly IOAuthAuthenticator _oauth;
    private readonly INativeAppleAuthenticator _appleNative;
    private readonly ILogger<SupabaseAuthService> _logger;
    // Joined the CloudBackend.Push namespace with the rest of the
    // cloud layer — was in AlmeBex.Core.CloudBackend.Data.Auth but
    // the placement forced the cloud assembly to declare a new
    // interface inside the LOCAL backend namespace, which read as
    // a stray-file smell. The cloud assembly already depends on
    // AlmeBex.Core for DI service registration, so the
    // import direction stays correct.
    private readonly AlmeBex.Core.CloudBackend.Push.IPushRegistrationService _push;
    // Per-device identity for the push-token registration. Null in
    // tests / non-mobile hosts.
    private readonly IDeviceIdentityProvider _deviceIdentity;
    private readonly ICredentialVisibilityMarker _credentialMarker;
    private readonly AlmeBex.Core.Security.IAppLockService _appLock;
    private readonly IAppVersionProvider _appVersion;
    private readonly SupabaseSessionPersistence _sessionPersistence;
    private readonly AlmeBex.Core.CloudBackend.Data.LocalMirror.ILocalMirror _mirror;
    private readonly AlmeBex.Core.CloudBackend.Connectivity.IConnectivity _connectivity;

    // RestoreSessionAsync's outcome is persisted until a REAL sign-in
    // or sign-out supersedes it. The persisted tuple is (identity, outcome).
    private (Guid AuthUserId, string Email)? _persistedIdentity = null;
    /// <summary>
    /// A non-null value here is what RestoreWindowIsOpen reports as an open window.
    /// </summary>
    private AuthRestoreOutcome? _renewalOutcome = null;
    private Guid? _authUserId;
    private string? _email;
    private bool? _serverInternal;
    private AppUserRecord? _appUser;
    private Guid? _appUserLookupFailedFor;
    private AuthRestoreOutcome? _appUserLookupOutcome;
    private bool _initialized;
    private bool _deviceRegistered;
    private readonly AlmeBex.Core.Threading.SingleFlight _deviceRegistration = new();
    private bool _openRecorded;
    private string? _markedEmail;
    /// <summary>
    /// Volatile so a read on another thread sees the latest write without taking a lock.
    /// </summary>
    private volatile bool _sessionRestorePending;
    // Providers the CURRENT signed-in account linked THIS
    // SESSION. Null when no sign-in has occurred yet this session.
    private IReadOnlyDictionary<string, object?>? _providerNameThisSession;

    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    public event EventHandler<InteractiveSignInEventArgs>? InteractiveSignInCompleted;

    public event EventHandler? SignedOut;

    // Raised only for a GENUINE interactive sign-in — email/password,
    // OAuth authorize, or a Register that mints a new session. NOT for
    // restore or token refresh.
    private void RaiseInteractiveSignIn(string method) =>
        InteractiveSignInCompleted?.Invoke(
            this, new InteractiveSignInEventArgs { Method = method });

    // Clears the persisted restore outcome (restore is settled).
    private void EndRestoreWindow() =>
        _renewalOutcome = null;

    /// <summary>
    /// The restore window counts as open exactly while a restore outcome is held, so
    /// RecordRestoreOutcome opens it and EndRestoreWindow closes it.
    /// </summary>
    private bool RestoreWindowIsOpen => _renewalOutcome is not null;

    private void RecordRestoreOutcome(AuthRestoreOutcome outcome)
    {
        // Overwrites any earlier outcome, so only the most recent restore result is kept.
        _renewalOutcome = outcome;
    }

    // Contiguous refresh failures before SignedIn auto-clears.
    private const int RefreshFailureThreshold = 3;

    // GoTrue error string surfaced when the refresh call doesn't throw but
    // either no session is returned or its access token is empty.
    public const string GotrueRefreshFailureMarker = "Failed to refresh token";

    private static readonly TimeSpan InitialRefreshBackoff = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxRefreshBackoff = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Counts contiguous refresh failures; with RefreshFailureThreshold at 3, the third failure in
    /// a row reaches the threshold.
    /// </summary>
    private int _consecutiveRefreshFailures;
    /// <summary>
    /// MinValue means no backoff is in effect, because every current time is later than it.
    /// </summary>
    private DateTimeOffset _refreshBackoffUntil = DateTimeOffset.MinValue;
    private bool _refreshOutageReported;
    // Serializes the refresh-failure counter and backoff window.
    private readonly object _refreshBreakerGate = new();
    private bool _refreshFailuresWereUnreachable;
    private bool _refreshFailuresWereTransient;
    private bool _refreshOutageReportedAsError;

    /// <summary>
    /// One static client is shared by every instance, so connections are reused instead of a client
    /// being created per request.
    /// </summary>
    private static readonly HttpClient LinkHttp = new();

    private readonly object _appUserLookupGate = new();
    private Task? _appUserLookupInFlight;
    private (Guid, string) _appUserLookupKey;

    private record AppUserRecord(Guid Id, Guid FamilyId, UserRole Role, string DisplayName);
}
