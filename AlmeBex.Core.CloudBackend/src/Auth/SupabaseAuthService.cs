/*
 * Signs accounts in and out against Supabase's GoTrue auth and keeps the session's auth user,
 * email and family member record (the app user, from the users table) that the properties report.
 * A launch calls InitializeAsync once to restore the stored session. Every interactive sign-in
 * funnels through CompleteSignInAsync, which applies the session, resolves the app user and raises
 * the events. GoTrue's own state callbacks and connectivity changes feed back in through
 * OnGotrueStateChanged and OnConnectivityChanged, while RefreshSessionAsync runs a failure counter
 * and backoff under a lock. Family, invite and account-removal calls need a session and mostly an
 * app user, and each re-resolves the app user afterwards.
 */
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
    /// <summary>
    /// Bridges the stored session with GoTrue; this class flags it to keep the stored session
    /// during launch restore and to destroy it when a local sign-out fails.
    /// </summary>
    private readonly SupabaseSessionPersistence _sessionPersistence;
    /// <summary>
    /// Optional offline copy of users; every use first checks IsEnabled, and a null mirror simply
    /// skips the copy.
    /// </summary>
    private readonly AlmeBex.Core.CloudBackend.Data.LocalMirror.ILocalMirror _mirror;
    private readonly AlmeBex.Core.CloudBackend.Connectivity.IConnectivity _connectivity;

    // RestoreSessionAsync's outcome is persisted until a REAL sign-in
    // or sign-out supersedes it. The persisted tuple is (identity, outcome).
    private (Guid AuthUserId, string Email)? _persistedIdentity = null;
    /// <summary>
    /// A non-null value here is what RestoreWindowIsOpen reports as an open window.
    /// </summary>
    private AuthRestoreOutcome? _renewalOutcome = null;
    /// <summary>
    /// The signed-in GoTrue user; IsAuthenticated, AccessToken and CurrentIdentities all key off
    /// this being non-null, not off GoTrue's own session.
    /// </summary>
    private Guid? _authUserId;
    private string? _email;
    private bool? _serverInternal;
    /// <summary>
    /// The family member row for the auth user; null while signed in without a family, so
    /// IsAuthenticated can be true while HasAppUser is false.
    /// </summary>
    private AppUserRecord? _appUser;
    private Guid? _appUserLookupFailedFor;
    private AuthRestoreOutcome? _appUserLookupOutcome;
    private bool _initialized;
    /// <summary>
    /// Set only after a successful device upsert and reset by EndSessionState, so the next sign-in
    /// registers the device again.
    /// </summary>
    private bool _deviceRegistered;
    /// <summary>
    /// Collapses overlapping RegisterDeviceAsync starts from concurrent app user lookups into one
    /// run.
    /// </summary>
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

    /// <summary>
    /// Raised after restore, refresh, sign-in, sign-out, family changes and account removal,
    /// carrying the IsAuthenticated, HasAppUser and CurrentUserId values at that moment.
    /// </summary>
    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    public event EventHandler<InteractiveSignInEventArgs>? InteractiveSignInCompleted;

    /// <summary>
    /// Raised both by SignOutAsync and by EndSession, so a listener cannot tell a chosen sign-out
    /// from a lost session by this event alone.
    /// </summary>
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

    /// <summary>
    /// Backoff length applied each time the failure count is at or above the threshold.
    /// </summary>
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
    /// <summary>
    /// Sticky for the current run of failures: one network-level failure anywhere in the run keeps
    /// the third failure from ending the sign-in; only a successful refresh resets it.
    /// </summary>
    private bool _refreshFailuresWereUnreachable;
    private bool _refreshFailuresWereTransient;
    /// <summary>
    /// Holds whether the single outage report of this run was the one that ended the sign-in.
    /// </summary>
    private bool _refreshOutageReportedAsError;

    /// <summary>
    /// One static client is shared by every instance, so connections are reused instead of a client
    /// being created per request.
    /// </summary>
    private static readonly HttpClient LinkHttp = new();

    /// <summary>
    /// Guards the in-flight app user lookup and its key so concurrent EnsureAppUserAsync calls
    /// share one query.
    /// </summary>
    private readonly object _appUserLookupGate = new();
    private Task? _appUserLookupInFlight;
    /// <summary>
    /// The (auth user id, email) pair the in-flight lookup was started for; a call for a different
    /// pair starts its own lookup.
    /// </summary>
    private (Guid, string) _appUserLookupKey;

    /// <summary>
    /// The subset of a users row the service needs; Id is the app user id, distinct from the GoTrue
    /// auth user id.
    /// </summary>
    private record AppUserRecord(Guid Id, Guid FamilyId, UserRole Role, string DisplayName);

    /// <summary>
    /// Invites expire this long after creation; PendingInviteAsync rejects any with an ExpiresAt in
    /// the past.
    /// </summary>
    private static readonly TimeSpan InviteLifetime = TimeSpan.FromDays(14);
    /// <summary>
    /// Grace period written into PurgeAfter when an account is deleted with purge; without purge
    /// the column is set to null.
    /// </summary>
    private static readonly TimeSpan PurgeGrace = TimeSpan.FromDays(30);
    /// <summary>
    /// 32 characters with I, O, 0 and 1 left out, so an 8-character code has 32^8, about 1.1
    /// trillion, combinations.
    /// </summary>
    private const string JoinCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Only the Supabase client, session persistence, connectivity and logger are required; every
    /// other dependency may be null and each use checks for that.
    /// </summary>
    public SupabaseAuthService(
        Supabase.Client supabase,
        SupabaseSessionPersistence sessionPersistence,
        AlmeBex.Core.CloudBackend.Connectivity.IConnectivity connectivity,
        ILogger<SupabaseAuthService> logger,
        AlmeBex.Core.CloudBackend.Data.LocalMirror.ILocalMirror? mirror = null,
        IOAuthAuthenticator? oauth = null,
        INativeAppleAuthenticator? appleNative = null,
        AlmeBex.Core.CloudBackend.Push.IPushRegistrationService? push = null,
        IDeviceIdentityProvider? deviceIdentity = null,
        ICredentialVisibilityMarker? credentialMarker = null,
        AlmeBex.Core.Security.IAppLockService? appLock = null,
        IAppVersionProvider? appVersion = null)
    {
        _supabase = supabase;
        _sessionPersistence = sessionPersistence;
        _connectivity = connectivity;
        _logger = logger;
        _mirror = mirror;
        _oauth = oauth;
        _appleNative = appleNative;
        _push = push;
        _deviceIdentity = deviceIdentity;
        _credentialMarker = credentialMarker;
        _appLock = appLock;
        _appVersion = appVersion;
        // Hooks GoTrue and connectivity callbacks for the life of the instance; Dispose removes
        // both.
        _supabase.Auth.AddStateChangedHandler(OnGotrueStateChanged);
        _connectivity.Changed += OnConnectivityChanged;
    }

    /// <summary>
    /// Raised only by EndSession, before SignedOut, for a session lost without the user signing
    /// out.
    /// </summary>
    public event EventHandler<SessionGoneShellTeardownRequestedEventArgs>? SessionGoneShellTeardownRequested;

    public bool IsAuthenticated => _authUserId is not null;
    public bool HasAppUser => _appUser is not null;
    public Guid? CurrentAuthUserId => _authUserId;
    public Guid? CurrentUserId => _appUser?.Id;
    public UserRole? CurrentRole => _appUser?.Role;
    public string? CurrentEmail => _email;
    public string? CurrentDisplayName => _appUser?.DisplayName;
    public Guid? Uid => _appUser?.FamilyId;
    public string? UserId => _appUser?.Id.ToString();
    /// <summary>
    /// Null whenever this service considers the user signed out, even if GoTrue still holds a
    /// session object.
    /// </summary>
    public string? AccessToken => _authUserId is null ? null : _supabase.Auth.CurrentSession?.AccessToken;

    /// <summary>
    /// Builds a fresh User on every read; AuthUserId falls back to Guid.Empty when no auth user is
    /// known.
    /// </summary>
    public Models.User? CurrentUser => _appUser is { } u
        ? new Models.User(u.Id, _email ?? "", u.DisplayName, u.FamilyId, u.Role) { AuthUserId = _authUserId ?? Guid.Empty }
        : null;

    /// <summary>
    /// Returns a snapshot only when a non-empty token and an app user are both present, so callers
    /// never get a token without a family.
    /// </summary>
    public AccessTokenSnapshot? TryGetAccessTokenSync() =>
        AccessToken is { Length: > 0 } token && _appUser is { } u ? new(token, u.Id, u.FamilyId) : null;

    /// <summary>
    /// An identity with no provider is reported under the email key, but the address is attached
    /// only when the provider is literally the email key.
    /// </summary>
    public IReadOnlyList<SignInIdentity> CurrentIdentities =>
        _authUserId is null || _supabase.Auth.CurrentUser is not { } user ? [] :
        user.Identities.Select(i => new SignInIdentity(i.Provider ?? AccountIdentityMap.EmailProvider,
            i.Provider == AccountIdentityMap.EmailProvider ? user.Email : null)).ToList();

    /// <summary>
    /// Triggers a lookup only when signed in without a known app user; a lookup that finds no row
    /// or fails without a mirror copy still yields null.
    /// </summary>
    public async Task<Guid?> GetFamilyIdAsync(CancellationToken ct = default)
    {
        if (_appUser is null && _authUserId is not null) await EnsureAppUserAsync(ct);
        return _appUser?.FamilyId;
    }

    /// <summary>
    /// Runs once per instance; a second call returns at once even if the first is still running.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_initialized) return;
        _initialized = true;
        // While this is set, a SignedOut from GoTrue during the restore is not treated as a lost
        // session by OnGotrueStateChanged.
        _sessionRestorePending = true;
        // Keeps the stored session from being destroyed by GoTrue while the restore is in
        // progress; the finally block always turns this off again.
        _sessionPersistence.PreserveOnGotrueDestroy = true;
        var outcome = AuthRestoreOutcome.NoSession;
        try
        {
            // Reads the locally stored session only; no network call is made here.
            var session = _supabase.Auth.LoadSession();
            if (session is not null)
            {
                outcome = AuthRestoreOutcome.Restored;
                // Offline, the stored session is applied as-is and the outcome is Unreachable, so
                // OnConnectivityChanged will retry a refresh once the network returns.
                if (_connectivity.IsOnline)
                {
                    // A session the server no longer knows ends as a sign-out inside RetrieveSessionAsync.
                    try { session = await _supabase.Auth.RetrieveSessionAsync(); }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        _logger.LogWarning(e, "Session check failed; keeping the stored session");
                        outcome = AuthRestoreOutcome.Unreachable;
                    }
                }
                else outcome = AuthRestoreOutcome.Unreachable;
                // Reached when the server check returned no session: nothing is applied and the
                // launch counts as NoSession.
                if (session is null) outcome = AuthRestoreOutcome.NoSession;
                else
                {
                    ApplySession(session);
                    await EnsureAppUserAsync(ct);
                }
            }
        }
        finally
        {
            _sessionPersistence.PreserveOnGotrueDestroy = false;
            _sessionRestorePending = false;
        }
        // Opens the restore window for every outcome, including NoSession; a later sign-in,
        // sign-out or successful refresh after Unreachable closes it.
        RecordRestoreOutcome(outcome);
        _logger.LogInformation("Session restore: {Outcome} (launch load {Load})", outcome, _sessionPersistence.LaunchLoad.Outcome);
        RaiseAuthStateChanged();
    }

    /// <summary>
    /// Returns true only when a new non-empty access token was applied; every other path, including
    /// the backoff window, returns false.
    /// </summary>
    public async Task<bool> RefreshSessionAsync(CancellationToken ct = default)
    {
        if (_authUserId is null || _supabase.Auth.CurrentSession is null) return false;
        // While a backoff is running, the call is skipped without contacting the server.
        lock (_refreshBreakerGate)
            if (DateTimeOffset.UtcNow < _refreshBackoffUntil) return false;
        try
        {
            var session = await _supabase.Auth.RefreshSession();
            // A refresh that returns no usable token is turned into an exception so the catch
            // blocks below count it as a failed refresh.
            if (session?.AccessToken is not { Length: > 0 }) throw new GotrueException(GotrueRefreshFailureMarker);
            lock (_refreshBreakerGate)
            {
                // Any success clears the whole breaker: count, backoff, report flags and the
                // sticky unreachable and transient markers.
                _consecutiveRefreshFailures = 0;
                _refreshBackoffUntil = DateTimeOffset.MinValue;
                _refreshOutageReported = _refreshOutageReportedAsError = false;
                _refreshFailuresWereUnreachable = _refreshFailuresWereTransient = false;
            }
            ApplySession(session);
            // Only an Unreachable launch is settled by a successful refresh; a Restored or
            // NoSession outcome stays recorded.
            if (_renewalOutcome == AuthRestoreOutcome.Unreachable) EndRestoreWindow();
            // Re-reads the app user on every successful refresh, because the account's users row
            // may have changed meanwhile.
            await ResolveAppUserAsync(_authUserId!.Value, ct);
            RaiseAuthStateChanged();
            return true;
        }
        catch (GotrueException e) when (e.Reason is FailureHint.Reason.InvalidRefreshToken or FailureHint.Reason.ExpiredRefreshToken)
        {
            _logger.LogWarning(e, "The server refused the session; signing out on this device");
            // An explicit refusal ends the session on the first failure, without going through the
            // failure count.
            EndSession("refresh_rejected");
            await DropDeviceSessionAsync();
            return false;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Worked example: with no network errors among them, failures one and two only log;
            // the third sets a 60-second backoff and ends the session. If any of the three was an
            // HttpRequestException, it only backs off.
            bool clear;
            lock (_refreshBreakerGate)
            {
                _consecutiveRefreshFailures++;
                _refreshFailuresWereUnreachable |= e is HttpRequestException or System.Net.Sockets.SocketException or Npgsql.NpgsqlException;
                _refreshFailuresWereTransient |= e is TimeoutException or TaskCanceledException;
                var atThreshold = _consecutiveRefreshFailures >= RefreshFailureThreshold;
                // An unreachable or slow server only backs off; repeated refusals end the sign-in.
                clear = atThreshold && !_refreshFailuresWereUnreachable && !_refreshFailuresWereTransient;
                // Each failure at or past the threshold restarts the backoff from now, not only
                // the first.
                if (atThreshold) _refreshBackoffUntil = DateTimeOffset.UtcNow + InitialRefreshBackoff;
                // The outage is reported once per run of failures; later failures in the same run
                // leave the recorded report untouched.
                if (atThreshold && !_refreshOutageReported)
                {
                    _refreshOutageReported = true;
                    _refreshOutageReportedAsError = clear;
                }
            }
            // The count is read outside the lock, so the logged number can already include a
            // concurrent failure.
            _logger.LogWarning(e, "Session refresh failed ({Count} in a row)", _consecutiveRefreshFailures);
            if (clear)
            {
                EndSession("refresh_failed");
                await DropDeviceSessionAsync();
            }
            return false;
        }
    }

    /// <summary>
    /// Retries the operation at most once, and only after an expired-token error was followed by a
    /// successful refresh.
    /// </summary>
    public async Task<T> ExecuteWithJwtRetryAsync<T>(Func<Task<T>> operation, CancellationToken ct = default)
    {
        try { return await operation(); }
        catch (Exception e) when (IsExpiredJwt(e))
        {
            // A failed refresh rethrows the original expired-token exception rather than a refresh
            // error.
            if (!await RefreshSessionAsync(ct)) throw;
        }
        // The retry is outside the catch, so any failure on the second attempt propagates
        // unchanged.
        return await operation();
    }

    /// <summary>
    /// ShouldCreateUser lets the emailed code also create a new account for an unknown address.
    /// </summary>
    public async Task SendSignInEmailAsync(string email, CancellationToken ct = default) =>
        await _supabase.Auth.SignInWithOtp(new SignInWithPasswordlessEmailOptions(email) { ShouldCreateUser = true });

    /// <summary>
    /// Only verification completes a sign-in; sending the email changes no local state.
    /// </summary>
    public async Task VerifySignInCodeAsync(string email, string code, CancellationToken ct = default) =>
        await CompleteSignInAsync(await _supabase.Auth.VerifyOTP(email, code, Constants.EmailOtpType.Email), SignInMethods.Otp, ct);

    public async Task SendPasswordResetAsync(string email, CancellationToken ct = default) =>
        await _supabase.Auth.ResetPasswordForEmail(email);

    /// <summary>
    /// Only starts the sign-up; the session is applied once VerifySignUpCodeAsync checks the
    /// emailed code.
    /// </summary>
    public async Task SignUpWithPasswordAsync(string email, string password, CancellationToken ct = default) =>
        await _supabase.Auth.SignUp(email, password);

    public async Task VerifySignUpCodeAsync(string email, string code, CancellationToken ct = default) =>
        await CompleteSignInAsync(await _supabase.Auth.VerifyOTP(email, code, Constants.EmailOtpType.Signup), SignInMethods.Password, ct);

    public async Task SignInWithPasswordAsync(string email, string password, CancellationToken ct = default) =>
        await CompleteSignInAsync(await _supabase.Auth.SignInWithPassword(email, password), SignInMethods.Password, ct);

    /// <summary>The sign-in service here offers no outside providers.</summary>
    public Task SignInWithOAuthAsync(OAuthProvider provider, CancellationToken ct = default) =>
        throw new NotSupportedException($"Sign-in with {provider} is not offered by this server.");

    /// <summary>
    /// Outside providers are not offered here, so linking fails before any server call.
    /// </summary>
    public Task LinkIdentityAsync(OAuthProvider provider, CancellationToken ct = default) =>
        throw new NotSupportedException($"Linking {provider} is not offered by this server.");

    public async Task SetPasswordAsync(string newPassword, CancellationToken ct = default)
    {
        RequireSession();
        await _supabase.Auth.Update(new UserAttributes { Password = newPassword });
    }

    /// <summary>
    /// Asks the server for the user, so identities linked since the session started are included;
    /// throws when there is no access token.
    /// </summary>
    public async Task<IReadOnlyList<LinkedIdentity>> GetLinkedIdentitiesAsync(CancellationToken ct = default)
    {
        var user = await _supabase.Auth.GetUser(AccessToken ?? throw new InvalidOperationException("Sign in first."));
        return user?.Identities.Select(i =>
        {
            var email = i.IdentityData.TryGetValue("email", out var e) ? e?.ToString() : null;
            var isEmail = i.Provider == AccountIdentityMap.EmailProvider;
            // For email identities the address goes in the fourth argument and the third is empty;
            // for other providers the address goes in the third. CreatedAt is treated as UTC.
            return new LinkedIdentity(i.IdentityId ?? i.Id ?? "", i.Provider ?? "", isEmail ? "" : email ?? "",
                isEmail ? email : null, new DateTimeOffset(DateTime.SpecifyKind(i.CreatedAt, DateTimeKind.Utc)));
        }).ToList() ?? [];
    }

    /// <summary>
    /// The unknown-identity and last-identity checks run first, so those errors take precedence
    /// over the unsupported one.
    /// </summary>
    public async Task UnlinkIdentityAsync(string identityId, CancellationToken ct = default)
    {
        var identities = await GetLinkedIdentitiesAsync(ct);
        if (identities.All(i => i.IdentityId != identityId)) throw new InvalidOperationException("That sign-in is not linked to this account.");
        if (identities.Count < 2) throw new InvalidOperationException("An account's only sign-in can't be unlinked.");
        throw new NotSupportedException("Unlinking is not offered by this server.");
    }

    public Task UnlinkAppleIdentityAsync(string identityId, CancellationToken ct = default) => UnlinkIdentityAsync(identityId, ct);

    /// <summary>
    /// Steps run in order: insert the family, add the caller as its Admin, store the answers in the
    /// auth user's metadata, save marketing consent if given, then resolve the new app user.
    /// </summary>
    public async Task CreateFamilyAsync(string familyName, string displayName, int seatsAllocated,
        string? referralSource = null, string? referralSourceDetail = null,
        bool? marketingConsent = null, string? country = null,
        IReadOnlyDictionary<string, object>? onboardingAnswers = null,
        CancellationToken ct = default)
    {
        var authUserId = RequireSession();
        // A failed insert throws before any app user exists; later steps failing leave the family
        // and membership already written.
        var family = (await _supabase.From<Data.Repositories.SupabaseFamilyRow>()
            .Insert(new Data.Repositories.SupabaseFamilyRow { Name = familyName.Trim() }, cancellationToken: ct)).Model
            ?? throw new InvalidOperationException("The family was not created.");
        await InsertAppUserAsync(family.Id, authUserId, displayName, UserRole.Admin, ct);
        // The onboarding answers have no columns of their own; they are kept with the account.
        var answers = new Dictionary<string, object>(onboardingAnswers ?? new Dictionary<string, object>()) { ["seats_allocated"] = seatsAllocated };
        if (referralSource is not null) answers["referral_source"] = referralSource;
        if (referralSourceDetail is not null) answers["referral_source_detail"] = referralSourceDetail;
        if (country is not null) answers["country"] = country;
        // seats_allocated is written last into a copy of the caller's answers, so it overrides an
        // answer of the same name without changing the caller's dictionary.
        await _supabase.Auth.Update(new UserAttributes { Data = answers });
        // A null consent writes no row; false still writes a row, with ConsentAt null.
        if (marketingConsent is { } consent)
        {
            var row = Marketing.MarketingConsentRow.NewForBootstrap(authUserId, consent);
            row.ConsentAt = consent ? DateTimeOffset.UtcNow : null;
            row.ConsentVersion = Marketing.MarketingConsentRow.CurrentVersion;
            await _supabase.From<Marketing.MarketingConsentRow>().Upsert(row, cancellationToken: ct);
        }
        // Refreshes the cached app user so HasAppUser and Uid reflect the new family before
        // listeners are told.
        await ResolveAppUserAsync(authUserId, ct);
        RaiseAuthStateChanged();
    }

    /// <summary>
    /// Requires an app user, because InsertInviteAsync places the invite in the caller's family.
    /// </summary>
    public async Task<string> GenerateJoinCodeAsync(UserRole role, CancellationToken ct = default)
    {
        // A join code is an invite without an address: whoever holds the code may redeem it once.
        var code = new string(System.Security.Cryptography.RandomNumberGenerator.GetItems<char>(JoinCodeAlphabet, 8));
        // Stored as the invite token with no address, so AcceptAsync's email match is skipped for
        // it.
        await InsertInviteAsync(null, role, code, ct);
        return code;
    }

    public async Task JoinFamilyAsync(string code, string displayName, CancellationToken ct = default)
    {
        // Trimmed and upper-cased to match the alphabet, so a code typed in lower case with spaces
        // still matches.
        var invite = await PendingInviteAsync("token", code.Trim().ToUpperInvariant(), ct)
            ?? throw new InvalidOperationException("This join code is not valid or has expired.");
        await AcceptAsync(invite, displayName, ct);
    }

    /// <summary>
    /// The token is 16 random bytes as 32 lowercase hex characters; the address is trimmed and
    /// lower-cased before storing.
    /// </summary>
    public async Task<Guid> CreateInviteAsync(string email, UserRole role, CancellationToken ct = default) =>
        (await InsertInviteAsync(email.Trim().ToLowerInvariant(), role,
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), ct)).Id;

    /// <summary>
    /// The family filter keeps an invite of another family from being revoked through its id.
    /// </summary>
    public async Task RevokeInviteAsync(Guid inviteId, CancellationToken ct = default)
    {
        var familyId = RequireAppUser().FamilyId;
        await _supabase.From<Data.Repositories.SupabaseFamilyInviteRow>()
            .Where(i => i.Id == inviteId && i.FamilyId == familyId)
            .Set(i => i.Status, "revoked")
            .Update(cancellationToken: ct);
    }

    public async Task AcceptInviteAsync(Guid inviteId, string displayName, CancellationToken ct = default) =>
        await AcceptAsync(await PendingInviteAsync("id", inviteId.ToString(), ct)
            ?? throw new InvalidOperationException("This invitation is no longer open."), displayName, ct);

    /// <summary>
    /// Only pending, unexpired invites are returned; accepted, revoked or expired ones give the
    /// same error.
    /// </summary>
    public async Task<FamilyInvite> GetInviteByTokenAsync(string token, CancellationToken ct = default)
    {
        var row = await PendingInviteAsync("token", token.Trim(), ct)
            ?? throw new InvalidOperationException("This invitation is no longer open.");
        return new FamilyInvite
        {
            Id = row.Id, FamilyId = row.FamilyId, FamilyName = row.FamilyName ?? "", Email = row.Email ?? "", Role = row.Role,
            Status = row.Status, CreatedAt = row.CreatedAt, ExpiresAt = row.ExpiresAt, AcceptedAt = row.AcceptedAt, Token = row.Token ?? "",
        };
    }

    public async Task AcceptInviteByTokenAsync(string token, string displayName, CancellationToken ct = default) =>
        await AcceptAsync(await PendingInviteAsync("token", token.Trim(), ct)
            ?? throw new InvalidOperationException("This invitation is no longer open."), displayName, ct);

    /// <summary>
    /// Clearing local state first leaves _authUserId null, so GoTrue's SignedOut callback does not
    /// also run EndSession and request a shell teardown.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The local state goes first, so gotrue's SignedOut below reads as the sign-out it is.
        EndSessionState();
        EndRestoreWindow();
        // A server failure still ends the session on this device through a local sign-out, so the
        // method completes either way.
        try { await _supabase.Auth.SignOut(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Server sign-out failed; ending the session on this device");
            await DropDeviceSessionAsync();
        }
        // Raised even when the server could not be told, since the local session is gone by now.
        SignedOut?.Invoke(this, EventArgs.Empty);
        RaiseAuthStateChanged();
    }

    public async Task DeleteAccountAsync(CancellationToken ct = default) => await RemoveAccountAsync(purge: true, ct);

    /// <summary>
    /// Counts live members of the caller's family other than the caller. Example: an Admin whose
    /// only other member has none of the four adult roles gets CanRetainMaterial and
    /// CanUseDifferentAccount true but CanKeepFamily false.
    /// </summary>
    public async Task<AccountDeleteOptions> CheckAccountDeleteOptionsAsync(CancellationToken ct = default)
    {
        var me = RequireAppUser();
        var others = (await _supabase.From<SupabaseUserRow>()
            .Where(u => u.FamilyId == me.FamilyId && u.RemovedAt == null).Get(ct)).Models.Where(u => u.Id != me.Id).ToList();
        var otherAdult = others.Any(u => u.Role is UserRole.Admin or UserRole.Manager or UserRole.Parent or UserRole.Adult);
        return new AccountDeleteOptions(
            CanRetainMaterial: others.Count > 0,
            CanUseDifferentAccount: me.Role is UserRole.Admin or UserRole.Manager,
            CanKeepFamily: otherAdult);
    }

    /// <summary>
    /// Each delete variant re-checks its option on the server before removing anything, so a stale
    /// options screen can't bypass the rule.
    /// </summary>
    public async Task AccountDeleteRetainMaterialAsync(CancellationToken ct = default)
    {
        if (!(await CheckAccountDeleteOptionsAsync(ct)).CanRetainMaterial)
            throw new AccountDeletionBlockedException("no_one_keeps_the_material");
        await RemoveAccountAsync(purge: false, ct);
    }

    /// <summary>
    /// The invite is created while the app user still exists, since InsertInviteAsync needs the
    /// caller's family and role.
    /// </summary>
    public async Task AccountDeleteUseDifferentAccountAsync(string email, CancellationToken ct = default)
    {
        if (!(await CheckAccountDeleteOptionsAsync(ct)).CanUseDifferentAccount)
            throw new AccountDeletionBlockedException("not_family_admin");
        // The other account takes the family over by accepting an invite for this account's role.
        await CreateInviteAsync(email, RequireAppUser().Role, ct);
        // The account is removed without purge, so the family's data stays for the invited
        // account.
        await RemoveAccountAsync(purge: false, ct);
    }

    public async Task AccountDeleteAndKeepFamilyAsync(CancellationToken ct = default)
    {
        if (!(await CheckAccountDeleteOptionsAsync(ct)).CanKeepFamily)
            throw new AccountDeletionBlockedException("no_other_adult");
        await RemoveAccountAsync(purge: false, ct);
    }

    /// <summary>
    /// Detaches both callbacks; after this GoTrue and connectivity events no longer update this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        _supabase.Auth.RemoveStateChangedHandler(OnGotrueStateChanged);
        _connectivity.Changed -= OnConnectivityChanged;
    }

    /// <summary>
    /// Returns the auth user id or throws when signed out, for calls that only need a session.
    /// </summary>
    private Guid RequireSession() => _authUserId ?? throw new InvalidOperationException("Sign in first.");

    /// <summary>
    /// Throws for a signed-in account that has not created or joined a family yet.
    /// </summary>
    private AppUserRecord RequireAppUser() => _appUser ?? throw new InvalidOperationException("This account has no family yet.");

    /// <summary>
    /// A response without a user id throws before any state changes, leaving the previous state
    /// intact.
    /// </summary>
    private async Task CompleteSignInAsync(Session? session, string method, CancellationToken ct)
    {
        if (session?.User?.Id is null) throw new AuthInvariantViolationException(AuthInvariantViolationException.SessionMissing);
        ApplySession(session);
        EndRestoreWindow();
        await ResolveAppUserAsync(_authUserId!.Value, ct);
        // The credential marker is called only when the address differs from the last one marked,
        // so repeated sign-ins with one address mark it once.
        if (_email is { } email && _markedEmail != email)
        {
            _credentialMarker?.Mark(email);
            _markedEmail = email;
        }
        RaiseAuthStateChanged();
        RaiseInteractiveSignIn(method);
    }

    /// <summary>
    /// Guid.Parse throws for a user id that is not a GUID.
    /// </summary>
    private void ApplySession(Session session)
    {
        var id = Guid.Parse(session.User!.Id!);
        // A different account drops the cached app user, so the previous account's family is never
        // reported for the new one.
        if (_authUserId != id) _appUser = null;
        _authUserId = id;
        _email = session.User.Email;
        _persistedIdentity = (id, _email ?? "");
    }

    /// <summary>
    /// Returns the running lookup when one for the same id and email has not finished; a finished
    /// lookup is not reused, so a later call queries again.
    /// </summary>
    private Task EnsureAppUserAsync(CancellationToken ct)
    {
        if (_authUserId is not { } id) return Task.CompletedTask;
        lock (_appUserLookupGate)
        {
            var key = (id, _email ?? "");
            if (_appUserLookupInFlight is { IsCompleted: false } running && _appUserLookupKey == key) return running;
            _appUserLookupKey = key;
            return _appUserLookupInFlight = ResolveAppUserAsync(id, ct);
        }
    }

    /// <summary>Reads the account's app user (its oldest live <c>users</c> row); offline, the local mirror's copy.</summary>
    private async Task ResolveAppUserAsync(Guid authUserId, CancellationToken ct)
    {
        try
        {
            var row = (await _supabase.From<SupabaseUserRow>()
                .Where(u => u.AuthUserId == authUserId && u.RemovedAt == null)
                .Order("created_at", Postgrest.Constants.Ordering.Ascending).Limit(1).Get(ct)).Model;
            // The auth user changed during the query, so the result belongs to another account and
            // is dropped.
            if (_authUserId != authUserId) return;
            _appUser = row is null ? null : new AppUserRecord(row.Id, row.FamilyId, row.Role, row.DisplayName ?? "");
            // Fire-and-forget: registration failures are logged inside RegisterDeviceAsync and
            // never reach this lookup.
            if (_appUser is not null && !_deviceRegistered) _ = _deviceRegistration.RunAsync(RegisterDeviceAsync);
            _appUserLookupFailedFor = null;
            _appUserLookupOutcome = AuthRestoreOutcome.Restored;
            // Only a found row is mirrored; no row leaves the mirror untouched.
            if (row is not null && _mirror is { IsEnabled: true })
                await _mirror.UpsertUserAsync(new Models.User(row.Id, _email ?? "", row.DisplayName, row.FamilyId, row.Role, row.CreatedAt)
                    { AuthUserId = authUserId, BirthDate = row.BirthDate, AvatarUrl = row.AvatarUrl, UpdatedAt = row.UpdatedAt }, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException and not PostgrestException)
        {
            _logger.LogWarning(e, "App user lookup failed; using the local copy");
            _appUserLookupFailedFor = authUserId;
            _appUserLookupOutcome = AuthRestoreOutcome.Unreachable;
            // Offline fallback keeps _appUser as it was when the mirror is off or has no copy; a
            // PostgrestException is not caught here and reaches the caller.
            if (_mirror is { IsEnabled: true } && await _mirror.GetUserByAuthIdAsync(authUserId, ct) is { } cached && _authUserId == authUserId)
                _appUser = new AppUserRecord(cached.Id, cached.FamilyId, cached.Role, cached.DisplayName ?? "");
        }
    }

    /// <summary>Records this device among the family's <c>devices</c> rows, once a sign-in.</summary>
    private async Task RegisterDeviceAsync()
    {
        // Returns without writing when already registered, with no device identity, or before an
        // app user is known.
        if (_deviceRegistered || _deviceIdentity is null || _appUser is not { } user) return;
        try
        {
            var device = _deviceIdentity.GetIdentity();
            // Upserts on device_instance_id, so signing in again on the same device updates its
            // one row instead of adding another.
            await _supabase.From<AlmeBex.Core.Cloud.Devices.SupabaseDeviceRow>().Upsert(new AlmeBex.Core.Cloud.Devices.SupabaseDeviceRow
            {
                DeviceInstanceId = device.Id, AuthUserId = _authUserId, FamilyId = user.FamilyId, UserDisplayName = user.DisplayName,
                Name = device.Name, AppVersion = _appVersion?.InformationalVersion, LastSeen = DateTimeOffset.UtcNow,
                Platform = _push?.CurrentPlatform is { } p and not DevicePlatform.Unknown ? p.ToString() : Environment.OSVersion.Platform.ToString(),
            }, new Postgrest.QueryOptions { OnConflict = "device_instance_id" });
            // Left false on failure, so the next app user resolve tries again.
            _deviceRegistered = true;
        }
        catch (Exception e) { _logger.LogWarning(e, "Device registration failed"); }
    }

    /// <summary>
    /// Sets CreatedAt and UpdatedAt to one shared timestamp; the display name is trimmed.
    /// </summary>
    private async Task InsertAppUserAsync(Guid familyId, Guid authUserId, string displayName, UserRole role, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        await _supabase.From<SupabaseUserRow>().Insert(new SupabaseUserRow
        {
            FamilyId = familyId, AuthUserId = authUserId, DisplayName = displayName.Trim(), Role = role, CreatedAt = now, UpdatedAt = now,
        }, cancellationToken: ct);
    }

    /// <summary>
    /// Copies the family's current name onto the invite so GetInviteByTokenAsync can show it to
    /// someone not yet in the family.
    /// </summary>
    private async Task<Data.Repositories.SupabaseFamilyInviteRow> InsertInviteAsync(string? email, UserRole role, string token, CancellationToken ct)
    {
        var me = RequireAppUser();
        var family = (await _supabase.From<Data.Repositories.SupabaseFamilyRow>().Where(f => f.Id == me.FamilyId).Get(ct)).Model;
        var now = DateTimeOffset.UtcNow;
        return (await _supabase.From<Data.Repositories.SupabaseFamilyInviteRow>().Insert(new Data.Repositories.SupabaseFamilyInviteRow
        {
            FamilyId = me.FamilyId, FamilyName = family?.Name ?? "", Email = email!, Role = role, Status = "pending",
            CreatedAt = now, ExpiresAt = now + InviteLifetime, Token = token,
        }, cancellationToken: ct)).Model ?? throw new InvalidOperationException("The invitation was not created.");
    }

    /// <summary>
    /// The column name is passed straight to the filter, so callers pass only "id" or "token".
    /// </summary>
    private async Task<Data.Repositories.SupabaseFamilyInviteRow?> PendingInviteAsync(string column, string value, CancellationToken ct)
    {
        var row = (await _supabase.From<Data.Repositories.SupabaseFamilyInviteRow>()
            .Filter(column, Postgrest.Constants.Operator.Equals, value).Get(ct)).Model;
        // A missing, non-pending or expired row all come back as null.
        return row is { Status: "pending" } && row.ExpiresAt > DateTimeOffset.UtcNow ? row : null;
    }

    /// <summary>Creates the caller's app user in the invite's family and closes the invite.</summary>
    private async Task AcceptAsync(Data.Repositories.SupabaseFamilyInviteRow invite, string displayName, CancellationToken ct)
    {
        var authUserId = RequireSession();
        // Invites with an address need the session's email to match, ignoring case; join codes
        // have no address and accept any account.
        if (!string.IsNullOrEmpty(invite.Email) && !string.Equals(invite.Email, _email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This invitation is for another email address.");
        // The membership is inserted before the invite is marked accepted, so a failure in between
        // leaves the invite still pending.
        await InsertAppUserAsync(invite.FamilyId, authUserId, displayName, invite.Role, ct);
        await _supabase.From<Data.Repositories.SupabaseFamilyInviteRow>()
            .Where(i => i.Id == invite.Id)
            .Set(i => i.Status, "accepted")
            .Set(i => i.AcceptedAt!, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
        await ResolveAppUserAsync(authUserId, ct);
        RaiseAuthStateChanged();
    }

    /// <summary>
    /// Removes the account's app users (the <c>users</c> rows of this auth user); the session stays,
    /// so <see cref="HasAppUser"/> turns false. With <paramref name="purge"/> their data is purged later.
    /// </summary>
    private async Task RemoveAccountAsync(bool purge, CancellationToken ct)
    {
        // Soft-deletes every live users row of this auth user at one timestamp; rows stay in the
        // table with RemovedAt set.
        var authUserId = RequireSession();
        var now = DateTimeOffset.UtcNow;
        await _supabase.From<SupabaseUserRow>()
            .Where(u => u.AuthUserId == authUserId && u.RemovedAt == null)
            .Set(u => u.RemovedAt!, now)
            .Set(u => u.PurgeAfter!, purge ? now + PurgeGrace : null)
            .Set(u => u.UpdatedAt, now)
            .Update(cancellationToken: ct);
        // Removes the offline copy too, so an offline lookup cannot bring back the removed app
        // user.
        if (_mirror is { IsEnabled: true }) await _mirror.DeleteUserByAuthIdAsync(authUserId, ct);
        _appUser = null;
        RaiseAuthStateChanged();
    }

    /// <summary>
    /// Session persistence is told of every GoTrue state first, before this service reacts.
    /// </summary>
    private void OnGotrueStateChanged(IGotrueClient<Supabase.Gotrue.User, Session> sender, Constants.AuthState state)
    {
        _sessionPersistence.OnAuthStateChanged(state);
        // A GoTrue SignedOut counts as a lost session only while this service still holds a user
        // and no launch restore is running.
        if (state == Constants.AuthState.SignedOut && _authUserId is not null && !_sessionRestorePending) EndSession("session_ended");
        else if (state == Constants.AuthState.UserUpdated && sender.CurrentUser?.Email is { } email) _email = email;
    }

    private void OnConnectivityChanged(object? sender, bool online)
    {
        // A launch that could not reach the server retries once the network is back.
        if (online && _renewalOutcome == AuthRestoreOutcome.Unreachable) _ = RefreshSessionAsync();
    }

    /// <summary>The session ended without a sign-out from this device: the shell goes back to signing in.</summary>
    private void EndSession(string reason)
    {
        // Clears local state before events fire, so handlers read the signed-out values.
        EndSessionState();
        EndRestoreWindow();
        // Teardown is requested before SignedOut is raised, so the shell can leave the current
        // page first.
        SessionGoneShellTeardownRequested?.Invoke(this, new SessionGoneShellTeardownRequestedEventArgs { Reason = reason });
        SignedOut?.Invoke(this, EventArgs.Empty);
        RaiseAuthStateChanged();
    }

    /// <summary>Ends gotrue's session on this device; the stored session goes even when the server can't be told.</summary>
    private async Task DropDeviceSessionAsync()
    {
        // Local scope ends the session on this device only.
        try { await _supabase.Auth.SignOut(Constants.SignOutScope.Local); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Sign-out on this device failed; clearing the stored session");
            // Last resort when GoTrue's local sign-out throws: the stored session is destroyed
            // directly so it won't be restored next launch.
            _sessionPersistence.ForceDestroySession();
        }
    }

    /// <summary>
    /// Clears what the properties read; the refresh breaker and the restore window are left to
    /// their own methods.
    /// </summary>
    private void EndSessionState()
    {
        _deviceRegistered = false;
        _authUserId = null;
        _email = null;
        _appUser = null;
        _persistedIdentity = null;
        _appUserLookupFailedFor = null;
    }

    /// <summary>
    /// Reads the properties at raise time, so a caller must update state before calling this.
    /// </summary>
    private void RaiseAuthStateChanged() =>
        AuthStateChanged?.Invoke(this, new AuthStateChangedEventArgs { IsSignedIn = IsAuthenticated, HasAppUser = HasAppUser, UserId = CurrentUserId });

    /// <summary>
    /// Counts as expired on an HTTP 401 from either client or on the text "JWT expired" in any
    /// exception's message.
    /// </summary>
    private static bool IsExpiredJwt(Exception e) =>
        e is PostgrestException { StatusCode: 401 } or GotrueException { StatusCode: 401 }
        || e.Message.Contains("JWT expired", StringComparison.OrdinalIgnoreCase);
}
