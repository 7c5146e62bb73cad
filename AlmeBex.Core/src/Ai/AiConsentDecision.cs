using AlmeBex.Licensing.Contracts.V1;

namespace AlmeBex.Core.Ai;

/// <summary>
/// The gate's answer for one (purpose, <see cref="AiCapability"/>) plus the C7 signal:
/// the seam asks the client to phone home ONLY when a server-authoritative refusal
/// (<c>policy_*</c>) has not already been reported for that purpose this session —
/// offline/inconclusive refusals never phone home (spec §5, "API-rules" C7).
/// </summary>
public readonly record struct AiConsentDecision(
    AiGateOutcome Outcome,
    bool ShouldReportRefusal)
{
    /// <summary>True when the seam may proceed to Router.Resolve.</summary>
    public bool IsAllowed => Outcome == AiGateOutcome.Allowed;
}
