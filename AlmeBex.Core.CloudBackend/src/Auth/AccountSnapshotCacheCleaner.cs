namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>Values of the cached account snapshot.</summary>
public static class AccountSnapshotCacheCleaner
{
    /// <summary>The app version recorded when the build carries none.</summary>
    public const string AppVersionUnknown = "unknown";
}
