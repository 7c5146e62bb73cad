using System.Collections.Generic;
using AlmeBex.Licensing.Contracts.V1;

namespace AlmeBex.Core.Ai;

/// <summary>
/// Default <see cref="IAiConsentRefusalLog"/>: a mutex-guarded in-memory
/// once-per-(purpose, session) record. Lost on restart — C7's "once per session"
/// rule, explicitly.
/// </summary>
public sealed class AiConsentRefusalLog : IAiConsentRefusalLog
{
    /// <summary>
    /// Keyed by purpose alone, so each purpose holds at most one outcome. No session id is part of
    /// the key, so only Forget or a restart clears an entry.
    /// </summary>
    private readonly Dictionary<AiPurpose, AiGateOutcome> reported = [];
    private readonly object gate = new();

    /// <summary>
    /// Forget any recorded refusal for <paramref name="purpose"/> so the next refusal reports
    /// again. Sign-out calls this for every purpose: the once-per-session record describes
    /// account state the client phoned home about, and a sign-out means a fresh account often
    /// with fresher entitlements — losing that refusal is exactly the intent. Without it the
    /// record is write-only: it never consults <c>_client.SessionId</c>, so a new session
    /// reads the previous one's refusal forever.
    /// </summary>
    public bool TryRecord(AiPurpose purpose, AiGateOutcome outcome)
    {
        lock (gate)
            return reported.TryAdd(purpose, outcome);
    }

    public void RecordRefusal(AiConsentFeature feature, string eventName, string reason,
        AiConsentDecision? decision = null, string? errorCode = null) =>
        System.Diagnostics.Trace.TraceWarning(
            $"AI consent refusal {eventName}: {feature} {reason} {decision?.Outcome} {errorCode}");

    public void Forget(AiPurpose purpose)
    {
        // Removing a purpose that was never recorded does nothing, so sign-out can call this for
        // every purpose.
        lock (gate)
            reported.Remove(purpose);
    }
}
