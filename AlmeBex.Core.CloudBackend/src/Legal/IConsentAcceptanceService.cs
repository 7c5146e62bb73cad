namespace AlmeBex.Core.CloudBackend.Legal;

/// <summary>A legal document version the signed-in user has not accepted yet.</summary>
public sealed record PendingLegalAcceptance(
    string DocType,
    string Version,
    string DisplayName,
    string? ArtifactUri,
    string? ActivationVersion,
    string? LicenseStatus);

/// <summary>Which legal documents still need the user's acceptance, and recording the answer.</summary>
public interface IConsentAcceptanceService
{
    Task<IReadOnlyList<PendingLegalAcceptance>> GetMyPendingAsync(CancellationToken ct = default);

    Task AcceptBatchAsync(IReadOnlyList<PendingLegalAcceptance> documents, string appVersion, string platform,
        CancellationToken ct = default);

    Task DeclineBatchAsync(IReadOnlyList<PendingLegalAcceptance> documents, string appVersion, string platform,
        CancellationToken ct = default);
}
