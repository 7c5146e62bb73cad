using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>A teacher shares a book with a student. Needs the local cloud database; starts the edge-function server.</summary>
public class SharingTests
{
    private const string Database = "Host=127.0.0.1;Port=5432;Database=almebex;Username=almebex;Password=almebex";

    private sealed class Secrets : ISecretStore
    {
        private readonly Dictionary<string, string> _values = [];
        public string? Get(string key) => _values.GetValueOrDefault(key);
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }

    private sealed record Account(string Email, SupabaseAuthService Auth, Supabase.Client Client, IBookRepository Books, IPageRepository Pages, RealtimeConnectionGate Gate);

    /// <summary>An account signs up with its mailed code and makes its own family.</summary>
    private static async Task<Account> SignUpAsync(string familyName)
    {
        var client = new Supabase.Client(Database, options: new Supabase.SupabaseOptions
        {
            MailFolder = Directory.CreateTempSubdirectory("almebex-mail-").FullName,
            StorageRoot = Directory.CreateTempSubdirectory("almebex-storage-").FullName,
        });
        var connectivity = new DefaultConnectivity(NullLogger<DefaultConnectivity>.Instance);
        var auth = new SupabaseAuthService(client, new SupabaseSessionPersistence(new Secrets()), connectivity, NullLogger<SupabaseAuthService>.Instance);
        var email = $"sharing-{Guid.NewGuid():N}@example.test";
        await auth.SignUpWithPasswordAsync(email, "correct horse");
        var mail = await File.ReadAllTextAsync(Path.Combine(client.Auth.MailFolder, email + ".txt"));
        await auth.VerifySignUpCodeAsync(email, Regex.Match(mail, @"code is (\d+)").Groups[1].Value);
        await auth.CreateFamilyAsync(familyName, "Parent", seatsAllocated: 3);
        var gate = new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        return new Account(email, auth, client, new SupabaseBookRepository(client, auth,
                new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance), gate, NullLogger<SupabaseBookRepository>.Instance),
            new SupabasePageRepository(client, auth, gate, NullLogger<SupabasePageRepository>.Instance), gate);
    }

    [Fact]
    public async Task ABookSharedWithAStudentWhoGrantedAccessIsInTheirLibraryAndAnotherReaderIsRefused()
    {
        var port = FreePort();
        using var server = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "--project", Path.Combine(RepoRoot(), "stubs/EdgeFunctions/EdgeFunctions.csproj"), "--urls", $"http://127.0.0.1:{port}"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        try
        {
            await WaitForPortAsync(port, server);
            var teacher = await SignUpAsync("Teacher's family");
            var student = await SignUpAsync("Student's family");
            var stranger = await SignUpAsync("Other family");
            var studentId = student.Auth.CurrentUserId!.Value;
            await new SupabaseReaderAccessGrantRepository(student.Client, student.Auth, student.Gate, NullLogger<SupabaseReaderAccessGrantRepository>.Instance).InviteTeacherAsync(studentId, teacher.Email);
            var bookId = await teacher.Books.CreateDraftAsync(new NewBookDraft(teacher.Auth.Uid!.Value, teacher.Auth.CurrentUserId!.Value, "Frogs"));
            await teacher.Pages.CreateAsync(bookId, 1, "The frog sat.", "book-pages/f1.png");

            // The library's Share with student, as the app wires it.
            var options = new CloudBackendOptions();
            options.Supabase.FunctionsUrl = $"http://127.0.0.1:{port}";
            var sharing = new BookSharingService(new EdgeFunctionClient(teacher.Client, options, NullLogger<EdgeFunctionClient>.Instance),
                NullLogger<BookSharingService>.Instance);
            var shared = await sharing.ShareBookAsync(bookId, studentId, default);

            var copy = Assert.Single(await student.Books.GetForCurrentUserAsync(), b => b.SharedSourceBookId == bookId);
            Assert.Equal((false, false, copy.Id, "Frogs"), (shared.IsFailed, shared.AlreadyShared, shared.BookId, copy.Title));
            Assert.Equal(["The frog sat."], (await student.Pages.GetForBookAsync(copy.Id)).Select(p => p.ReferenceText));
            Assert.True((await sharing.ShareBookAsync(bookId, stranger.Auth.CurrentUserId!.Value, default)).IsFailed);
        }
        finally
        {
            server.Kill(entireProcessTree: true);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The server builds before it listens, so this waits up to three minutes.</summary>
    private static async Task WaitForPortAsync(int port, Process server)
    {
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromMinutes(3); await Task.Delay(500))
        {
            if (server.HasExited) Assert.Fail($"The edge-function server stopped ({server.ExitCode}).");
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) { }
        }
        Assert.Fail("The edge-function server did not start listening.");
    }

    private static string RepoRoot([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../.."));
}
