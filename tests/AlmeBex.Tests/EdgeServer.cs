using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// EdgeFunctionClient keeps the functions URL in a static (DeviceApi.FunctionsUrl) that each new client sets, so the
// tests run one at a time, each against the URL its own clients set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeBex.Tests;

/// <summary>
/// The edge-function server (stubs/EdgeFunctions), started once for the test classes of its collection and stopped
/// when they are done (the collection's fixture is disposed).
/// </summary>
public sealed class EdgeServer : IDisposable
{
    private static readonly Lazy<Task<string>> Started = new(StartAsync);
    private static Process? _server;

    /// <summary>The server's base URL, once it listens.</summary>
    public static Task<string> UrlAsync() => Started.Value;

    private static async Task<string> StartAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = _server = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "--project", Path.Combine(RepoRoot(), "stubs/EdgeFunctions/EdgeFunctions.csproj"), "--urls", $"http://127.0.0.1:{port}"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // The server builds before it listens, so this waits up to three minutes.
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromMinutes(3); await Task.Delay(500))
        {
            if (server.HasExited) Assert.Fail($"The edge-function server stopped ({server.ExitCode}).");
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return $"http://127.0.0.1:{port}";
            }
            catch (SocketException) { }
        }
        Assert.Fail("The edge-function server did not start listening.");
        return "";
    }

    public void Dispose() => _server?.Kill(entireProcessTree: true);

    private static string RepoRoot([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../.."));
}

[CollectionDefinition(nameof(EdgeServer))]
public sealed class EdgeServerCollection : ICollectionFixture<EdgeServer>;
