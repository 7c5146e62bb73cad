namespace AlmeBex.Core.CloudBackend.Data.Sync;

/// <summary>
/// Removes a device's mirrored readings once they age out of the local window.
/// </summary>
public static class MirrorPruner
{
}
