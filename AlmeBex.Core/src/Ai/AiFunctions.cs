using System;
using System.Collections.Generic;

namespace AlmeBex.Core.Ai;

/// <summary>
/// Stable function-name → purpose lookup for the gated AI endpoints. Kept in lock-step
/// with <c>server/functions_ai.py</c> route names — an AI endpoint missing from this table
/// fails loud (<see cref="AiGateDecision.UnclassifiedRoute"/>) rather than shipping ungated.
/// </summary>
public static class AiFunctions
{
    /// <summary>
    /// <c>api_ai_first_reading</c> → <see cref="AiPurpose.FirstReading"/> (the access
    /// invitation's warm welcome — D1, ROADMAP v2.1). A NEW gated endpoint: a route missing
    /// from this table fails loud (<see cref="AiGateDecision.UnclassifiedRoute"/>) — the
    /// admin-message lesson — so the seam, the server's ai_routes map and
    /// terms_revision_1.md name the same purpose in the same PR.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AiPurpose> ByFunction =
        new Dictionary<string, AiPurpose>(StringComparer.OrdinalIgnoreCase)
        {
            ["api_ai_learning_path"] = AiPurpose.LearningPath,
            ["api_ai_editorial"] = AiPurpose.Editorial,
            ["api_ai_diagnostics_triage"] = AiPurpose.DiagnosticsTriage,
            ["api_ai_first_reading"] = AiPurpose.FirstReading,
        };
}
