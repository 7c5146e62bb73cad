/*
 * Tracks whether identified analytics may run for the signed-in family. The constructor seeds the
 * flag from a local cache. RefreshAsync reads the family's consent row from Supabase and
 * SaveConsentAsync upserts one, and each passes the answer through Apply or ApplyUnknown, which
 * set the flag and update the cache, before updating the telemetry identity. Every operation draws
 * a sequence number when it starts, and the apply step drops any answer older than the last one
 * applied.
 */
using System;
using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.Telemetry;

namespace AlmeBex.Core.CloudBackend.Analytics;

/// <summary>
/// Gates identified analytics on the user's consent.
/// </summary>
public sealed class AnalyticsConsentService : IAnalyticsConsentService
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly TelemetryIdentityAccessor _identity;
    private readonly ILogger<AnalyticsConsentService> _logger;
    private readonly AnalyticsConsentCacheStore _cache;

    /// <summary>
    /// Volatile so IdentifiedAnalyticsAllowed can be read from any thread without the lock and
    /// still see the latest applied answer.
    /// </summary>
    private volatile bool _allowed;

    private long _operationSequence;
    private long _lastAppliedSequence;
    private readonly object _applyGate = new();

    public AnalyticsConsentService(
        Client supabase,
        IAuthService auth,
        TelemetryIdentityAccessor identity,
        ILogger<AnalyticsConsentService> logger,
        AnalyticsConsentCacheStore? cache = null)
    {
        _supabase = supabase;
        _auth = auth;
        _identity = identity;
        _logger = logger;
        // The cached answer seeds _allowed before any server answer.
        _cache = cache ?? new AnalyticsConsentCacheStore(LocalPaths.Config);
        _cache.Load();
        _allowed = _cache.Current.Consented;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The number is taken before any await, so it orders calls by when they began. If a
        // refresh takes 5 and a save takes 6 but finishes first, the refresh's later Apply finds 5
        // not above 6 and leaves the flag and cache alone.
        var sequence = Interlocked.Increment(ref _operationSequence);
        var familyId = await _auth.GetFamilyIdAsync(ct);
        // With no family no query runs, and the null row is handled as an unknown answer.
        var row = familyId is { } id
            ? (await _supabase.From<SupabaseAnalyticsConsentRow>().Where(r => r.FamilyId == id).Get(ct)).Model
            : null;
        if (row is null)
        {
            ApplyUnknown(sequence);
            _identity.SetConsentUnknown();
            return;
        }
        Apply(row.AnalyticsConsent, sequence, _auth.CurrentAuthUserId, familyId, _auth.CurrentUserId);
        _identity.SetIdentity(familyId, _auth.CurrentUserId);
        _identity.SetConsent(row.AnalyticsConsent);
    }

    public async Task SaveConsentAsync(bool granted, CancellationToken ct = default)
    {
        var sequence = Interlocked.Increment(ref _operationSequence);
        var familyId = await _auth.GetFamilyIdAsync(ct) ?? throw new InvalidOperationException("No family is signed in.");
        await _supabase.From<SupabaseAnalyticsConsentRow>().Upsert(new SupabaseAnalyticsConsentRow
        {
            FamilyId = familyId,
            AnalyticsConsent = granted,
            AnalyticsConsentAt = DateTimeOffset.UtcNow,
            AnalyticsConsentBy = _auth.CurrentUserId,
        }, cancellationToken: ct);
        // Reached only after the upsert returns, so a failed upsert leaves the flag and cache
        // unchanged.
        Apply(granted, sequence, _auth.CurrentAuthUserId, familyId, _auth.CurrentUserId);
        _identity.SetIdentity(familyId, _auth.CurrentUserId);
        _identity.SetConsent(granted);
    }

    public bool IdentifiedAnalyticsAllowed => _allowed;

    private void Apply(bool consent, long sequence, Guid? authUserId, Guid? familyId, Guid? userId)
    {
        lock (_applyGate)
        {
            if (sequence <= _lastAppliedSequence)
            {
                return;
            }
            _lastAppliedSequence = sequence;
            // Identified use needs consent plus all three ids. Consent with a missing user id sets
            // the flag false but still records the live answer.
            var identified = consent && authUserId is not null && familyId is not null && userId is not null;
            _allowed = identified;
            if (consent)
            {
                _cache.RecordLiveAnswer(authUserId, familyId, userId, identified);
            }
            else
            {
                _cache.ClearOnSignOut(authUserId);
            }
        }
    }

    private void ApplyUnknown(long sequence)
    {
        lock (_applyGate)
        {
            if (sequence <= _lastAppliedSequence)
            {
                return;
            }
            _lastAppliedSequence = sequence;
            _allowed = false;
            _cache.ClearOnSignOut(_auth.CurrentAuthUserId);
        }
    }
}
