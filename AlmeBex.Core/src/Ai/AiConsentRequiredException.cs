namespace AlmeBex.Core.Ai;

/// <summary>Which consent prompt a refused request needs.</summary>
public enum AiConsentPromptKind
{
    CloudEndpoint,
}

/// <summary>Thrown when a request needs consent that has not been given.</summary>
public sealed class AiConsentRequiredException(AiConsentPromptKind kind, AiConsentDecision decision)
    : Exception($"AI consent required ({kind}, {decision.Outcome}).")
{
    public AiConsentPromptKind Kind { get; } = kind;

    public AiConsentDecision Decision { get; } = decision;
}
