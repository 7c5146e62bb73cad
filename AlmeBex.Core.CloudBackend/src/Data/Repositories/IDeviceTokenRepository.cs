using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// FCM/APNs device-token table. Each device calls RegisterAsync on launch and
/// whenever the OS rotates its token. Unregister happens on logout (so a
/// shared device doesn't keep pushing the previous user's notifications).
///
/// The table's primary key is (user_id, platform, token), so a re-register
/// after token rotation creates a second row for the old token — those stale
/// rows must be cleaned up by the Cloud Function when FCM/APNs returns
/// NotRegistered. UnregisterAsync is the synchronous client-side cleanup
/// path; both run.
/// </summary>
public interface IDeviceTokenRepository
{
    /// <summary>
    /// Call this again whenever the OS rotates the token. The key includes the token, so the old
    /// token's row stays alongside the new one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task RegisterAsync(Guid userId, DevicePlatform platform, string token, CancellationToken ct = default);

    /// <summary>
    /// Takes only the token and no user id, so logout must pass the same string that was
    /// registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UnregisterAsync(string token, CancellationToken ct = default);

    /// <summary>
    /// May still include rows for tokens that have since been rotated away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<DeviceToken>> GetForUserAsync(Guid userId, CancellationToken ct = default);
}
