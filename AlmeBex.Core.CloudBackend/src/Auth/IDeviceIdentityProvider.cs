namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// The device-identity seam, so that no platform predicate decides which device this is.
/// Tests supply a deterministic value.
/// </summary>
public interface IDeviceIdentityProvider
{
    /// <summary>
    /// This device, as a stable device identity.
    /// </summary>
    DeviceIdentity GetIdentity();
}
