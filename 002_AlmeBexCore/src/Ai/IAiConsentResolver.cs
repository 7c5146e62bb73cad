namespace AlmeBex.Core.Ai;

/// <summary>Turns a gate outcome that needs a person (a prompt, a disclosure) into a final one.</summary>
public interface IAiConsentResolver
{
    Task<AiGateOutcome> GateAsync(AiPurpose purpose, AiGateOutcome outcome, CancellationToken ct);
}
