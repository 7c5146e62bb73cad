namespace AlmeBex.Core.Ai;

/// <summary>What the consent gate decided for one AI request.</summary>
public enum AiGateOutcome
{
    Allowed,
    ConsentMissing,
    Decline,
    Disclosed,
    Proceed,
    Prompt,
    Queue,
}
