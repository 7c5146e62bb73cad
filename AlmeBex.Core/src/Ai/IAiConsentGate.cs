namespace AlmeBex.Core.Ai;

/// <summary>Decides whether a request may be sent to an AI provider.</summary>
public interface IAiConsentGate
{
    /// <summary>The decision for one purpose from the consent already on record.</summary>
    Task<AiConsentDecision> CheckAsync(AiPurpose purpose, CancellationToken ct = default);

    /// <summary>Asks the backend whether the account allows cloud AI processing at all.</summary>
    Task<AiConsentDecision> EnsureCloudProcessingAllowedAsync(
        string accessToken, string apiKey, string backendUrl, CancellationToken ct = default);

    /// <summary>From the consent on record, without asking the server: may metered (cloud) AI run now?</summary>
    bool AllowsMeteredAi();

    /// <summary>True once a yes was given, or found stored for the current policy, in this run.</summary>
    bool IsGranted { get; }

    /// <summary>The policy version a stored yes must have been given to.</summary>
    string PolicyVersion { get; }

    /// <summary>Remembers the yes for the rest of this run (for the signed-in family).</summary>
    void MarkGranted();
}
