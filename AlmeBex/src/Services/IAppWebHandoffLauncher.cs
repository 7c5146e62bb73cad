namespace AlmeBex.Services;

/// <summary>Opens plans, checkout and the billing portal on the web, through a signed handoff URL.</summary>
public interface IAppWebHandoffLauncher
{
    Task<bool> SubscribeAsync(string tier, CancellationToken ct = default);
    Task<bool> ManageAsync(CancellationToken ct = default);
    Task<bool> OpenPricingAsync(CancellationToken ct = default);
    Task<bool> OpenSaverAsync(string slug, CancellationToken ct = default);
}
