/*
 * Reads and changes the signed-in user's marketing-email consent, with separate entry points for
 * the signup dialog and the cancel dialog.
 */
namespace AlmeBex.Core.CloudBackend.Marketing;

/// <summary>The signed-in user's marketing-email consent.</summary>
public interface IMarketingConsentService
{
    Task<MarketingConsentState> GetAsync(CancellationToken ct = default);
    Task ChangeConsentAsync(bool consent, CancellationToken ct = default);
    Task AcceptFromSignupDialogAsync(CancellationToken ct = default);
    Task DecideFromCancelDialogAsync(bool accepted, CancellationToken ct = default);
}
