using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// EdgeFunctionClient keeps the functions URL in a static (DeviceApi.FunctionsUrl) that each new client sets, so the
// tests run one at a time, each against the URL its own clients set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeBex.Tests;

/// <summary>The edge-function server (stubs/EdgeFunctions), started once for the whole test run and stopped when it ends.</summary>
public static class EdgeServer
{
    private static readonly Lazy<Task<string>> Started = new(StartAsync);

    /// <summary>The server's base URL, once it listens.</summary>
    public static Task<string> UrlAsync() => Started.Value;

    private static async Task<string> StartAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "--project", Path.Combine(RepoRoot(), "stubs/EdgeFunctions/EdgeFunctions.csproj"), "--urls", $"http://127.0.0.1:{port}"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill(entireProcessTree: true);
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

    public static string RepoRoot([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../.."));
}
