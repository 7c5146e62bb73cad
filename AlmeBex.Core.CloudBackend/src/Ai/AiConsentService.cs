/*
 * Tracks a signed-in family's AI consent: it starts from the local cache, then updates from server
 * reads and from saves. Each refresh, save and fresh check takes a number from one shared counter.
 * It passes its result to Apply, which drops stale results under a lock, updates the state fields
 * and Source, writes or clears the cache, and raises Changed. CheckAsync refreshes first when the
 * held state did not come from the server or belongs to another family, then maps the state
 * through Decide. Separately, MarkGranted records an in-run yes per family, which IsGranted and
 * AllowsMeteredAi also honour.
 */
using System;
using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Core.CloudBackend.Ai;

/// <summary>
/// Hosted implementation of <see cref="IAiConsentGate" />.
/// </summary>
public sealed class AiConsentService : IAiConsentService, IAiConsentGate
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<AiConsentService> _logger;
    private readonly IAiConsentCache _cache;

    /// <summary>
    /// Volatile so Source can be read without taking the apply lock.
    /// </summary>
    private volatile AiConsentSource _source;

    /// <summary>
    /// Every operation takes the next number here, and Apply keeps the highest number it has
    /// accepted in _lastAppliedSequence.
    /// </summary>
    private long _operationSequence;
    private long _lastAppliedSequence;
    private readonly object _applyGate = new();
    /// <summary>
    /// The family the held state belongs to; checks compare it with the current sign-in before
    /// trusting the state.
    /// </summary>
    private System.Guid? _stateFamilyId;
    private bool _stateFromServer;
    private AiConsentState _state;

    public AiConsentService(Client supabase, IAuthService auth, ILogger<AiConsentService> logger,
        IAiConsentCache? cache = null)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
        _cache = cache ?? new NullAiConsentCache();

        // The cached family id comes back alongside the consent, so a choice cached for one family
        // is not applied to another.
        var (consent, family) = _cache.Load();
        // Only a cached Allowed or Denied yields a cached source; anything else starts as Unknown.
        _source = consent switch
        {
            AiConsentState.Allowed => AiConsentSource.CachedAllowed,
            AiConsentState.Denied => AiConsentSource.CachedDenied,
            _ => AiConsentSource.Unknown,
        };
        _state = consent;
        _stateFamilyId = family;
        // Any known cached state is marked as from the server; only Unknown is not.
        _stateFromServer = consent != AiConsentState.Unknown;
        // Auth changes are only re-raised; the state is not reloaded here, and the next CheckAsync
        // sees the family mismatch and refreshes.
        _auth.AuthStateChanged += OnChanged;
    }

    public AiConsentSource Source => _source;

    public event EventHandler? Changed;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var sequence = Interlocked.Increment(ref _operationSequence);
        // Cancellation escapes the catch; any other failure is logged and leaves the held state as
        // it was.
        try
        {
            // With no family signed in, nothing is applied.
            if (await _auth.GetFamilyIdAsync(ct) is not { } familyId) return;
            Apply(sequence, familyId, await ReadServerStateAsync(familyId, ct), fromServer: true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "AI consent refresh failed");
        }
    }

    public async Task SaveAsync(bool granted, CancellationToken ct = default)
    {
        var sequence = Interlocked.Increment(ref _operationSequence);
        // The sequence number is already spent when this throws, but nothing is applied.
        var familyId = await _auth.GetFamilyIdAsync(ct) ?? throw new InvalidOperationException("No family is signed in.");
        var state = granted ? AiConsentState.Allowed : AiConsentState.Denied;
        // The choice is applied before the upsert, marked as not from the server, so a failed
        // upsert leaves state that the next CheckAsync refreshes.
        Apply(sequence, familyId, state, fromServer: false);
        var now = DateTimeOffset.UtcNow;
        await _supabase.From<SupabaseAiConsentRow>().Upsert(new SupabaseAiConsentRow
        {
            FamilyId = familyId,
            Granted = granted,
            ConsentVersion = AiDisclosure.CurrentVersion,
            GrantedAt = granted ? now : null,
            WithdrawnAt = granted ? null : now,
        }, cancellationToken: ct);
        // This reuses the same sequence, which Apply accepts because it drops only strictly
        // smaller numbers; if a newer operation applied meanwhile, this is dropped.
        Apply(sequence, familyId, state, fromServer: true);
    }

    /// <summary>The family's recorded choice covers every purpose.</summary>
    public async Task<AiConsentDecision> CheckAsync(AiPurpose purpose, CancellationToken ct = default)
    {
        if (!_stateFromServer || _stateFamilyId != _auth.Uid) await RefreshAsync(ct);
        // If the sign-in changed and the refresh failed or found no family, the state reads
        // Unknown and the decision becomes Prompt.
        var state = _auth.Uid is { } familyId && _stateFamilyId == familyId ? _state : AiConsentState.Unknown;
        return Decide(state, _stateFromServer);
    }

    public async Task<AiGateOutcome> ResolveOutcomeAsync(AiPurpose purpose, CancellationToken ct = default)
    {
        var outcome = (await CheckAsync(purpose, ct)).Outcome;
        // Only Allowed is renamed to Proceed; Decline and Prompt pass through unchanged.
        return outcome == AiGateOutcome.Allowed ? AiGateOutcome.Proceed : outcome;
    }

    public Task EnableBothAsync(CancellationToken ct = default) => SaveAsync(true, ct);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is IsGranted, or a held Allowed for the current
    /// family, whether that Allowed came from the cache or the server.
    /// </summary>
    public bool AllowsMeteredAi() => IsGranted || _state == AiConsentState.Allowed && _stateFamilyId == _auth.Uid;

    /// <summary>The family a yes was marked for in this run; another family's sign-in asks again.</summary>
    private System.Guid? _grantedFamilyId;

    /// <summary>
    /// The null check stops a null grant from matching a null Uid when nobody is signed in.
    /// </summary>
    public bool IsGranted => _grantedFamilyId is not null && _grantedFamilyId == _auth.Uid;

    public string PolicyVersion => AiDisclosure.CurrentVersion;

    public void MarkGranted() => _grantedFamilyId = _auth.Uid;

    public async Task<StoredAiConsent> ReadStoredAsync(CancellationToken ct = default)
    {
        if (await _auth.GetFamilyIdAsync(ct) is not { } familyId) return new(null, null);
        var row = (await _supabase.From<SupabaseAiConsentRow>().Where(r => r.FamilyId == familyId).Get(ct)).Model;
        // A grant time is returned only for a granted row; the version is returned for a denied
        // row too.
        return new(row is { Granted: true } ? row.GrantedAt : null, row?.ConsentVersion);
    }

    /// <summary>
    /// Reads the server's record afresh and fails closed: only a recorded grant allows. The client
    /// already carries the account's session, so the token and endpoint are not needed here.
    /// </summary>
    public async Task<AiConsentDecision> EnsureCloudProcessingAllowedAsync(
        string accessToken, string apiKey, string backendUrl, CancellationToken ct = default)
    {
        try
        {
            // Unlike CheckAsync, a missing family here is reported as ConsentMissing rather than
            // Prompt.
            if (await _auth.GetFamilyIdAsync(ct) is not { } familyId) return new(AiGateOutcome.ConsentMissing, false);
            var state = await ReadServerStateAsync(familyId, ct);
            // The returned decision uses the state just read, even if Apply drops it because a
            // newer operation applied first.
            Apply(Interlocked.Increment(ref _operationSequence), familyId, state, fromServer: true);
            return Decide(state, fromServer: true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "AI consent check failed");
            // Any read failure declines without asking for a report.
            return new(AiGateOutcome.Decline, false);
        }
    }

    private async Task<AiConsentState> ReadServerStateAsync(Guid familyId, CancellationToken ct)
    {
        var row = (await _supabase.From<SupabaseAiConsentRow>().Where(r => r.FamilyId == familyId).Get(ct)).Model;
        // A missing row means no choice is on record; otherwise Granted picks Allowed or Denied.
        return row is null ? AiConsentState.Unknown : row.Granted ? AiConsentState.Allowed : AiConsentState.Denied;
    }

    private static AiConsentDecision Decide(AiConsentState state, bool fromServer) => state switch
    {
        AiConsentState.Allowed => new(AiGateOutcome.Allowed, false),
        // Only a refusal the server holds is worth reporting.
        AiConsentState.Denied => new(AiGateOutcome.Decline, fromServer),
        _ => new(AiGateOutcome.Prompt, false),
    };

    /// <summary>Applies a result unless a later operation already has; the cache follows.</summary>
    private void Apply(long sequence, Guid familyId, AiConsentState state, bool fromServer)
    {
        lock (_applyGate)
        {
            // Example: a refresh with sequence 6 applies, then a slower save's second Apply with 5
            // arrives and is dropped.
            if (sequence < _lastAppliedSequence) return;
            _lastAppliedSequence = sequence;
            _state = state;
            _stateFamilyId = familyId;
            _stateFromServer = fromServer;
            // A server answer of Unknown still maps to the Unknown source, not Server.
            _source = fromServer && state != AiConsentState.Unknown ? AiConsentSource.Server : state switch
            {
                AiConsentState.Allowed => AiConsentSource.CachedAllowed,
                AiConsentState.Denied => AiConsentSource.CachedDenied,
                _ => AiConsentSource.Unknown,
            };
            // A server with no row clears the cache, so a stale cached choice cannot seed the next
            // start.
            if (state == AiConsentState.Unknown) _cache.Clear();
            else _cache.Save(familyId, state);
        }
        // Raised outside the lock and only when the result was applied, because a dropped result
        // returns earlier.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-raises with this service as sender, so subscribers never see the inner sender or its
    /// arguments.
    /// </summary>
    private void OnChanged(object? _, EventArgs __) => Changed?.Invoke(this, EventArgs.Empty);
}
