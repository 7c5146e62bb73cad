using AlmeBex.Core.Ai;

namespace AlmeBex.Core.CloudBackend.Ai;

public interface IAiConsentService
{
    /// <summary>
    /// The origin of the cached choice. Re-read it when Changed fires, because that event carries
    /// no value of its own.
    /// </summary>
    AiConsentSource Source { get; }
    /// <summary>
    /// A bare EventHandler with no payload, so handlers must query Source or the cached state
    /// themselves.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Reconciles the server's recorded choice into the local cache. A
    /// failure is swallowed - an unreachable server has no forward-upload pipeline at all.
    /// </summary>
    /// <remarks>
    /// Does NOT assume a value - two choices live here, so the honest answer is
    /// often "off".
    /// </remarks>
    Task RefreshAsync(CancellationToken ct = default);

    /// <summary>
    /// Records the choice locally even when the server is unreachable. Settings is a
    /// parent's decision - parents open it on a wifi network, but a locked-down one can block
    /// hosted AlmeBex while leaving Cloud Azure reachable, and unlike analytics this consent GATES an explicit
    /// upload, so the server's answer is pulled again on the next successful refresh. Rethrows on
    /// transport failure: the caller must never report a change that did not persist.
    /// </summary>
    Task SaveAsync(bool granted, CancellationToken ct = default);

    /// <summary>What a request for <paramref name="purpose"/> should do now: proceed, prompt, or decline.</summary>
    Task<AiGateOutcome> ResolveOutcomeAsync(AiPurpose purpose, CancellationToken ct = default);

    /// <summary>Records consent for every AI purpose (the Settings "Enable" offer).</summary>
    Task EnableBothAsync(CancellationToken ct = default);

    /// <summary>The family's consent as the server stores it: when given and to which policy version.</summary>
    Task<StoredAiConsent> ReadStoredAsync(CancellationToken ct = default);
}
