namespace AlmeBex.Core.Ai;

/// <summary>Remembers refusals, so each is reported once per session.</summary>
public interface IAiConsentRefusalLog
{
    /// <summary>Records a refusal for <paramref name="purpose"/>; true only the first time this session.</summary>
    bool TryRecord(AiPurpose purpose, AiGateOutcome outcome);

    /// <summary>Records a refusal that is not tied to one purpose.</summary>
    void RecordRefusal(AiConsentFeature feature, string eventName, string reason,
        AiConsentDecision? decision = null, string? errorCode = null);

    void Forget(AiPurpose purpose);
}
