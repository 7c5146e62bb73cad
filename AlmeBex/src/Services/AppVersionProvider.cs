using System.Reflection;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// The app build version, read from the assembly once.
/// </summary>
internal sealed class AppVersionProvider : IAppVersionProvider
{
    /// <summary>
    /// Read once per instance. A missing attribute yields AppVersionUnknown rather than null.
    /// </summary>
    public string InformationalVersion { get; } =
        typeof(AppVersionProvider).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? AccountSnapshotCacheCleaner.AppVersionUnknown;
}
