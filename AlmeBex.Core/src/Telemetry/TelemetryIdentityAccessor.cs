using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// Process-scoped source of the telemetry identity — the current subscription's Family Id and
/// Family Member Id, or both unknown — and the analytics consent that applies to it.
///
/// An instance, one per process, handed to whoever supplies identity and consent, and to
/// the telemetry facade that reads them — so two instances in one process never observe each
/// other's inputs, and the type is testable on its own.
/// </summary>
public sealed class TelemetryIdentityAccessor
{
    /// <summary>
    /// Each writer copies fields from the current state into a new one. The lock stops two writers
    /// from copying the same old state and one losing the other's change.
    /// </summary>
    private readonly object consentGate = new();
    private volatile IdentityState state = IdentityState.Empty;
    private volatile Func<(Guid FamilyId, Guid UserId)?>? cachedConsentSource;

    /// <summary>
    /// Returns the cached account identity decision (family id, user id) when one is
    /// available this launch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BindCachedConsent(Func<(Guid FamilyId, Guid UserId)?> source)
    {
        // The identity is not recorded here. A cached identity with no signed-in account to go with
        // it would label the install's events as someone who is not there.
        cachedConsentSource = source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIdentity(Guid? familyId, Guid? userId)
    {
        lock (consentGate)
        {
            // A change of identity carries the consent answer over untouched.
            state = new IdentityState(familyId?.ToString(), userId?.ToString(),
                state.Consented, state.LiveKnown);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearIdentity()
    {
        lock (consentGate)
        {
            state = new IdentityState(null, null, state.Consented, state.LiveKnown);
        }
    }

    /// <summary>
    /// Stores the current analytics consent (what the wizard answers, and what the settings toggle
    /// changes afterwards).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConsent(bool consented)
    {
        lock (consentGate)
        {
            // LiveKnown marks an explicit answer, so a decline reads as false rather than unknown.
            state = new IdentityState(state.FamilyId, state.UserId, consented, LiveKnown: true);
        }
    }

    /// <summary>Forgets the identity and its consent answer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConsentUnknown()
    {
        lock (consentGate)
        {
            // Unlike ClearIdentity, this also drops the consent answer.
            state = IdentityState.Empty;
        }
    }

    public bool HasConsent => state.Consented;

    /// <summary>The family and user to stamp on events: null until both are known and consent was given.</summary>
    public (string Family, string User)? Current =>
        state is { Consented: true, FamilyId: { } family, UserId: { } user } ? (family, user) : null;

    /// <summary>
    /// The consent in force this launch, or <c>null</c> until any source has applied.
    /// </summary>
    public bool? ConsentDecision
    {
        get
        {
            // Read once, so both fields come from the same record.
            var current = state;
            // LiveKnown false with Consented false gives null. LiveKnown true gives Consented as
            // it is. Consented true gives true either way.
            return current.LiveKnown || current.Consented ? current.Consented : null;
        }
    }

    private sealed record IdentityState(string? FamilyId, string? UserId, bool Consented, bool LiveKnown)
    {
        public static readonly IdentityState Empty = new(null, null, Consented: false, LiveKnown: false);
    }
}
