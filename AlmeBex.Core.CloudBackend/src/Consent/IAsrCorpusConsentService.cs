namespace AlmeBex.Core.CloudBackend.Consent;

/// <summary>
/// The grown-up switch that gates a reader's recording corpus. Off by default.
/// </summary>
public interface IAsrCorpusConsentService
{
    /// <summary>
    /// Off by default, so this returns false unless consent was granted.
    /// </summary>
    Task<bool> IsGrantedAsync(Guid readerUserId, CancellationToken ct = default);

    /// <summary>Sets the consent decision for <paramref name="readerUserId"/>.</summary>
    Task<AsrCorpusConsentResult> SetAsync(Guid readerUserId, bool granted,
        CancellationToken ct = default);
}
