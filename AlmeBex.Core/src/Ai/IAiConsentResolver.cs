namespace AlmeBex.Core.Ai;

/// <summary>Turns a gate outcome that needs a person (a prompt, a disclosure) into a final one.</summary>
public interface IAiConsentResolver
{
    Task<AiGateOutcome> GateAsync(AiPurpose purpose, AiGateOutcome outcome, CancellationToken ct);

    /// <summary>The family's AI-processing consent as stored.</summary>
    Task<StoredAiConsent> ResolveAsync(CancellationToken ct);
}

/// <summary>
/// The family's stored AI-processing consent: when it was given (null when it was not, or was
/// withdrawn) and the policy version it was given to.
/// </summary>
public sealed record StoredAiConsent(DateTimeOffset? AiProcessingConsentedAt, string? ConsentedTo);
