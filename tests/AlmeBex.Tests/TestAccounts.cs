using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.Security;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;

namespace AlmeBex.Tests;

/// <summary>Accounts in the local cloud database that .ci/db starts.</summary>
public static class TestAccounts
{
    public const string Database = "Host=127.0.0.1;Port=5432;Database=almebex;Username=almebex;Password=almebex";

    /// <summary>
    /// The run keeps the app's data folder (session, licence cache, mirror) in a temporary folder of its own, and the
    /// storage buckets, one for all its accounts as on the machine, in another. It names the app's package as the app's
    /// start does: the app's settings (its language) are kept under it.
    /// </summary>
    [ModuleInitializer]
    internal static void OwnDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("almebex-tests-").FullName);
        Environment.SetEnvironmentVariable("CloudBackend__Supabase__StorageRoot", Directory.CreateTempSubdirectory("almebex-storage-").FullName);
        typeof(Windows.ApplicationModel.Package).GetMethod("SetEntryAssembly", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [typeof(AppServices).Assembly]);
    }

    private sealed class Secrets : ISecretStore
    {
        private readonly Dictionary<string, string> _values = [];
        public string? Get(string key) => _values.GetValueOrDefault(key);
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }

    /// <summary>An account of its own client (its own mail folder) signs up; with a family name it makes that family.</summary>
    public static async Task<(Supabase.Client Client, SupabaseAuthService Auth, DefaultConnectivity Connectivity, string Email)> SignUpAsync(string? familyName)
    {
        var client = new Supabase.Client(Database, options: new Supabase.SupabaseOptions
        {
            MailFolder = Directory.CreateTempSubdirectory("almebex-mail-").FullName,
            StorageRoot = Environment.GetEnvironmentVariable("CloudBackend__Supabase__StorageRoot"),
        });
        var connectivity = new DefaultConnectivity(NullLogger<DefaultConnectivity>.Instance);
        var auth = new SupabaseAuthService(client, new SupabaseSessionPersistence(new Secrets()), connectivity,
            NullLogger<SupabaseAuthService>.Instance);
        return (client, auth, connectivity, await ConfirmAsync(auth, client, familyName));
    }

    /// <summary>Signs up with the code mailed into the client's mail folder; with a family name it makes that family.</summary>
    public static async Task<string> ConfirmAsync(IAuthService auth, Supabase.Client client, string? familyName)
    {
        var email = $"account-{Guid.NewGuid():N}@example.test";
        await auth.SignUpWithPasswordAsync(email, "correct horse");
        var mail = await File.ReadAllTextAsync(Path.Combine(client.Auth.MailFolder, email + ".txt"));
        await auth.VerifySignUpCodeAsync(email, Regex.Match(mail, @"code is (\d+)").Groups[1].Value);
        if (familyName is not null) await auth.CreateFamilyAsync(familyName, "Parent", seatsAllocated: 3);
        return email;
    }

    /// <summary>A PDF with a text layer, one line a page.</summary>
    public static string TextPdf(params string[] pages)
    {
        var pdf = Path.Combine(Directory.CreateTempSubdirectory("almebex-pdf-").FullName, "book.pdf");
        using var file = File.Create(pdf);
        using var document = SKDocument.CreatePdf(file);
        using var font = new SKFont(SKTypeface.Default, 24);
        using var ink = new SKPaint { Color = SKColors.Black };
        foreach (var text in pages)
        {
            document.BeginPage(500, 300).DrawText(text, 40, 100, font, ink);
            document.EndPage();
        }
        return pdf;
    }

    /// <summary>
    /// View models take the UI thread's dispatcher when built: the calling thread stands for the UI thread, and what
    /// is queued on the dispatcher runs at once.
    /// </summary>
    public static void ActAsUiThread()
    {
        var dispatcher = typeof(Microsoft.UI.Dispatching.DispatcherQueue).Assembly.GetType("Uno.UI.Dispatching.NativeDispatcher")!;
        dispatcher.GetField("HasThreadAccessOverride", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, () => true);
        var dispatch = dispatcher.GetField("DispatchOverride", BindingFlags.Static | BindingFlags.NonPublic)!;
        var (run, priority) = (Expression.Parameter(typeof(Action)), Expression.Parameter(dispatch.FieldType.GetGenericArguments()[1]));
        dispatch.SetValue(null, Expression.Lambda(dispatch.FieldType, Expression.Invoke(run), run, priority).Compile());
    }
}
