/*
 * Turns subscribe, manage, pricing and saver requests into a signed handoff URL from the optional
 * handoff service, then opens that URL with the platform launcher. Each public method hands
 * RunAsync a delegate that returns null when no service was injected, plus a label and fallback
 * tag that appear only in logs. RunAsync returns true only when a non-blank URL was obtained and
 * the launcher reports success.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Diagnostics;
using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Services;

/// <summary>
/// Opens app tiers in web Stripe Checkout using the signed public handoff
/// URL (disclosed upgrade path; reads-only — see docs/monetization.md).
/// </summary>
public sealed class AppWebHandoffLauncher : IAppWebHandoffLauncher
{
    /// <summary>
    /// May be null when the DI graph has no handoff service. Every caller checks for that first, so
    /// the launcher then reports false.
    /// </summary>
    private readonly IAppWebHandoffService _handoff;

    private readonly ILogger<AppWebHandoffLauncher> _logger;

#pragma warning disable ZR0008, ZR0031 // optional-DI ILogger<T>
    public AppWebHandoffLauncher(
#pragma warning restore ZR0008, ZR0031
        ILogger<AppWebHandoffLauncher> logger,
        IAppWebHandoffService handoff = null)
    {
        _logger = logger;
        _handoff = handoff;
    }

    /// <summary>
    /// This is the only entry point that passes a tier and the "checkout" destination. Its failures
    /// are logged with the fallback tag "paid".
    /// </summary>
    public Task<bool> SubscribeAsync(
        string tier, CancellationToken ct = default)
        => RunAsync(
            () => _handoff is null
                ? Task.FromResult<string>(null)
                : _handoff.CreateHandoffUrlAsync(tier, "checkout", ct),
            ct, "subscribe", "paid");

    public Task<bool> ManageAsync(CancellationToken ct = default)
        => RunAsync(
            () => _handoff is null
                ? Task.FromResult<string>(null)
                : _handoff.CreateHandoffUrlAsync(destination: "billing", ct: ct),
            ct, "manage", null);

    public Task<bool> OpenPricingAsync(CancellationToken ct = default)
        => RunAsync(
            () => _handoff is null
                ? Task.FromResult<string>(null)
                : _handoff.CreateHandoffUrlAsync(destination: "pricing", ct: ct),
            ct, "pricing", null);

    /// <summary>Pricing page with a saver prefetched (app selection sync happens on the web side for signed-in users).</summary>
    public Task<bool> OpenSaverAsync(string slug, CancellationToken ct = default)
        => RunAsync(
            () => _handoff is null
                ? Task.FromResult<string>(null)
                : _handoff.CreateHandoffUrlAsync(slug, "pricing", ct),
            ct, "pricing-saver", null);

    /// <summary>
    /// Returns false for a blank URL or any exception, cancellation included. Exceptions are logged
    /// as warnings and also reported as non-fatal.
    /// </summary>
    private async Task<bool> RunAsync(
        Func<Task<string>> fetchUrl,
        CancellationToken ct,
        string label,
        string fallback)
    {
        try
        {
            var url = await fetchUrl();
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // new Uri throws UriFormatException for a relative or malformed URL, and the catch
            // below turns that into false.
            return await PlatformLauncher.LaunchUriAsync(
                new Uri(url), ct);
        }
        catch (Exception ex)
        {
            // Never fall back to browser Pricing for explicit paid intents.
            _logger.LogWarning(ex, "open handoff {Label} {Fallback}", label, fallback);
            NonFatalLog.Report(ex, $"open handoff {label} {fallback}");
        }

        return false;
    }
}
