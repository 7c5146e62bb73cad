using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Security;

namespace AlmeBex.Services.Desktop;

/// <summary>This computer: an id made once and kept in the secret store, and the machine's name.</summary>
public sealed class DesktopDeviceIdentity(ISecretStore store) : IDeviceIdentityProvider
{
    private const string IdKey = "device.id";

    public DeviceIdentity GetIdentity()
    {
        if (store.Get(IdKey) is not { Length: > 0 } id)
        {
            id = Guid.NewGuid().ToString("N");
            store.Set(IdKey, id);
        }
        return new(id, Environment.MachineName);
    }
}
