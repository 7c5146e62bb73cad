namespace AlmeBex.Core.Ai;

/// <summary>The gate of a construction without one: every request may go.</summary>
public sealed class NoopAiConsentGate : IAiConsentGate
{
    public static NoopAiConsentGate Instance { get; } = new();

    private static readonly AiConsentDecision Allowed = new(AiGateOutcome.Allowed, false);

    public Task<AiConsentDecision> CheckAsync(AiPurpose purpose, CancellationToken ct = default) =>
        Task.FromResult(Allowed);

    public Task<AiConsentDecision> EnsureCloudProcessingAllowedAsync(
        string accessToken, string apiKey, string backendUrl, CancellationToken ct = default) =>
        Task.FromResult(Allowed);

    public bool AllowsMeteredAi() => true;

    public bool IsGranted => true;

    public string PolicyVersion => AiDisclosure.CurrentVersion;

    public void MarkGranted()
    {
    }
}

/// <summary>A refusal log that keeps nothing, so no refusal is reported.</summary>
public sealed class NoOpAiConsentRefusalLog : IAiConsentRefusalLog
{
    public static NoOpAiConsentRefusalLog Instance { get; } = new();

    public bool TryRecord(AiPurpose purpose, AiGateOutcome outcome) => false;

    public void RecordRefusal(AiConsentFeature feature, string eventName, string reason,
        AiConsentDecision? decision = null, string? errorCode = null)
    {
    }

    public void Forget(AiPurpose purpose)
    {
    }
}
