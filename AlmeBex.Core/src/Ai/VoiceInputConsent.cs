namespace AlmeBex.Core.Ai;

/// <summary>Consent for one purpose before recorded audio is sent anywhere.</summary>
public static class VoiceInputConsent
{
    /// <summary>
    /// Checks the gate; an outcome that needs a person goes to the resolver. A refusal is recorded,
    /// and reported only the first time for its purpose. A failure counts as a decline.
    /// </summary>
    public static async Task<AiConsentDecision> EnsureAsync(
        AiPurpose purpose,
        IAiConsentGate gate,
        IAiConsentResolver resolver,
        IAiConsentRefusalLog? refusals = null,
        Action<Exception>? log = null,
        CancellationToken cancellation = default)
    {
        AiGateOutcome outcome;
        try
        {
            outcome = (await gate.CheckAsync(purpose, cancellation)).Outcome;
            if (outcome != AiGateOutcome.Allowed)
                outcome = await resolver.GateAsync(purpose, outcome, cancellation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke(ex);
            outcome = AiGateOutcome.Decline;
        }

        if (outcome is AiGateOutcome.Proceed or AiGateOutcome.Disclosed)
            outcome = AiGateOutcome.Allowed;
        var report = outcome != AiGateOutcome.Allowed && refusals?.TryRecord(purpose, outcome) == true;
        return new AiConsentDecision(outcome, report);
    }
}
