using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.License;

/// <summary>
/// Cache-first decorator over an online <see cref="ILicenseService"/>: returns the valid disk cache when
/// fresh (regardless of connectivity), else fetches from the network when online and caches the result, else
/// falls back to the (possibly expired) cache. With no cache and no connectivity it throws.
/// </summary>
public sealed class CachedLicenseService(
    ILicenseService online,
    ILicenseCache cache,
    IConnectivity conn,
    ICurrentFamilyContext family,
    Microsoft.Extensions.Logging.ILogger<CachedLicenseService> logger) : ILicenseService
{
    public async Task<Licensing.Contracts.LicenseInfo> GetAsync(CancellationToken ct = default)
    {
        var uid = family.Uid;
        // A fresh cache entry is returned even when online, so the network is contacted only after
        // the cache misses. Entries are keyed by the family uid read once here.
        if (cache.TryLoad(uid) is { IsValid: true } cached)
        {
            logger.LogInformation("License served from cache (plan={Plan})", cached.Tier);
            return cached;
        }

        if (conn.IsOnline)
        {
            // If this call throws, the exception propagates. No stale fallback happens on this
            // path.
            var fresh = await online.GetAsync(ct);
            // Saving before returning lets the next call be answered from cache.
            cache.Save(uid, fresh);
            logger.LogInformation("License refreshed from network (plan={Plan})", fresh.Tier);
            return fresh;
        }

        // Reached only when offline and no fresh entry exists.
        var stale = cache.LoadEvenIfExpired(uid);
        if (stale is not null)
        {
            logger.LogWarning("License cache expired but offline — falling back to stale entry (plan={Plan})", stale.Tier);
            return stale;
        }

        logger.LogWarning("License unreachable and no cache — family not provisioned");
        // An HttpRequestException is thrown even though no request was sent.
        throw new HttpRequestException("License unreachable and no cache available.");
    }
}
