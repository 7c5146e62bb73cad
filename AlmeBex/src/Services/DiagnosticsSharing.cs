using System;
using System.IO;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Diagnostics;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

public sealed class DiagnosticsSharing
{
    private readonly IShareService _share;
    private readonly IAuthService _auth;
    private readonly ILogger<DiagnosticsSharing> _logger;

    // Optional collaborators: a misconfigured DI graph (e.g. MacCatalyst in CI
    // without the share service) must not take this service down with it, so
    // every dependency unresolved is shared's "not applicable here" marker.
#pragma warning disable ZR0008, ZR0031 // optional DI overloads + constructor-level ZR0031 waiver
    public DiagnosticsSharing(
        IShareService share = null,
        IAuthService auth = null,
        ILogger<DiagnosticsSharing> logger = null)
#pragma warning restore ZR0008, ZR0031
    {
        _share = share;
        _auth = auth;
        _logger = logger;
    }

    /// <summary>
    /// False when the share service was not resolved or reports itself unsupported.
    /// </summary>
    public bool IsSupported => _share is { IsSupported: true };

    /// <summary>
    /// Delete failures are logged, if a logger exists, and reported, but never thrown.
    /// </summary>
    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "delete diagnostics share file {Path}", path);
            NonFatalLog.Report(ex, "delete diagnostics share file");
        }
    }
}
