using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Navigation;
using Uno.Extensions.Navigation;

namespace AlmeBex.Services;

/// <summary>
/// Routes a tapped push to the screen it names (brief §15.9). Platforms hand
/// us <see cref="DeepLinkParser.Parse(IReadOnlyDictionary{string, string})"/>d launch data the instant a tap surfaces;
/// the router attaches later (a cold launch must finish building the shell
/// first). A tap that arrives while no router is attached is dropped.
/// </summary>
public sealed class DeepLinkNavigator
    : IDeepLinkNavigator
{
    private readonly IServiceProvider _services;
    private readonly ILogger<DeepLinkNavigator> _logger;
    private readonly object _gate = new();

    private Action<DeepLink,
        IReadOnlyDictionary<string, string>> _router;

    public DeepLinkNavigator(
        IServiceProvider services,
        ILogger<DeepLinkNavigator> logger)
    {
        _services = services;
        _logger = logger;
    }

    public void HandlePushOpen(
        IReadOnlyDictionary<string, string> data)
    {
        // Parsing happens before the router check, so it runs even for taps that end up dropped.
        var link = DeepLinkParser.Parse(data);
        Action<DeepLink,
            IReadOnlyDictionary<string, string>> router;
        // The router is copied under the lock and called outside it, so a router may call
        // SetRouter or ClearRouter without deadlocking.
        lock (_gate)
        {
            router = _router;
        }

        // With no router attached, or a link that isn't understood, the tap is dropped, not queued.
        if (router is null || link is null)
        {
            return;
        }

        Invoke(router, link, data);
    }

    public void SetRouter(
        Action<DeepLink,
            IReadOnlyDictionary<string, string>> router)
    {
        lock (_gate)
        {
            // Null is rejected; ClearRouter is the only way to detach.
            _router = router ?? throw new ArgumentNullException(nameof(router));
        }
    }

    public void ClearRouter()
    {
        lock (_gate)
        {
            _router = null;
        }
    }

    /// <summary>
    /// Router exceptions never escape. They are logged, and the user is shown a toast.
    /// </summary>
    private void Invoke(
        Action<DeepLink,
            IReadOnlyDictionary<string, string>> router,
        DeepLink link,
        IReadOnlyDictionary<string, string> data)
    {
        try
        {
            router(link, data);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "navigate push target kind={Kind}", link.Target);
            try
            {
                // The toast service is resolved only on failure, so its absence affects only the
                // error path.
                var toast = _services.GetRequiredService<IToastService>();
                toast.Show(InAppMessageIds.ShellNavigateFailed);
            }
            catch (Exception notifyEx)
            {
                // The navigation already logged; a toast on a broken UI is not
                // recoverable here. Warning, not Error: the navigate failure
                // above is the problem that explains this.
                _logger.LogWarning(notifyEx,
                    "notify user review navigation failure");
            }
        }
    }
}
