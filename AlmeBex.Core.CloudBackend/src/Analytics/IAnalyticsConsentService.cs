using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Analytics;

/// <summary>
/// Whether identified analytics events may be sent. As with
/// <see cref="IAiConsentService"/>.
/// The design enforces the admission rule by POLICY IN AN ABSTRACTION -
/// consumers ask a service whether it is allowed and never see the
/// underlying state (the storage shape, and the private <c>AnalyticsMetadata.*</c>
/// constants inside <see cref="AnalyticsPolicy"/>, stay invisible).
/// </summary>
public interface IAnalyticsConsentService
{
    /// <summary>
    /// The synchronous gate: whether identified analytics events may be sent
    /// right now, per the last-refreshed snapshot. Replaces the two raw-state
    /// getters the UI used to branch on - consumers ask the service, never the
    /// state underneath.
    /// </summary>
    bool IdentifiedAnalyticsAllowed { get; }

    /// <summary>
    /// Updates both the local snapshot and the hosted server flag. A hosted server failure
    /// throws and leaves the snapshot untouched. When user metadata or its privacy columns are unavailable, the
    /// snapshot is refreshed from the server flag and otherwise remains unchanged.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);

    /// <summary>Records the user's consent decision in both the local snapshot and
    /// the hosted server flag. Also the persistent fallback for the prompt the sign-in
    /// response carries - the one asking for the second: the client caches and reuses it
    /// across sessions.</summary>
    Task SaveConsentAsync(bool granted, CancellationToken ct = default);
}
