namespace AlmeBex.Core.CloudBackend.Billing;

/// <summary>Closed failure taxonomy for the link — callers switch on this, never
/// on message text.</summary>
public enum AppleLinkFailure
{
    /// <summary>
    /// None is value 0, the no-failure case. Every other member names one server or transport
    /// outcome.
    /// </summary>
    None,
    /// <summary>409 already_linked — server error is the family's display name.</summary>
    AlreadyLinkedToAnotherFamily,
    /// <summary>422 invalid_transaction — Apple's own refusal to resolve the id.</summary>
    UnknownToApple,
    /// <summary>401, or a 200 that was not our JSON.</summary>
    NotPermitted,
    /// <summary>503 not_configured.</summary>
    ServerNotConfigured,
    /// <summary>Transport failure or app 5xx — not presented as the user's fault.</summary>
    Transient,
}

/// <summary>Link an Apple purchase to this account. Distinct from
/// ISubscriptionPurchaser on purpose: a link is not an upgrade and not a trial.</summary>
public interface IAppleSubscriptionLinker
{
    /// <summary>
    /// Check this before LinkAsync. A server-side 503 still arrives separately as
    /// ServerNotConfigured.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>Transaction ids only — no Apple DTO ever reaches this surface.</summary>
    Task<AppleLinkResult> LinkAsync(string transactionId, CancellationToken ct = default);
}
