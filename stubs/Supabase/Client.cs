// Stands in for Supabase.Client (supabase-csharp): the one client the app injects, here over a local PostgreSQL.
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase;

public class SupabaseOptions
{
    public Gotrue.Interfaces.IGotrueSessionPersistence<Gotrue.Session>? SessionHandler { get; set; }
    /// <summary>Folder that holds the storage buckets; default /tmp/almebex-storage.</summary>
    public string? StorageRoot { get; set; }
    /// <summary>Folder the sign-in service writes its mails to; default /tmp/almebex-mail.</summary>
    public string? MailFolder { get; set; }
}

/// <summary>
/// <paramref name="supabaseUrl"/> is an Npgsql connection string (settings key CloudBackend:Supabase:Url), e.g.
/// <c>Host=127.0.0.1;Port=5432;Database=almebex;Username=almebex;Password=almebex</c>. The key is not used.
/// </summary>
public class Client(string supabaseUrl, string? supabaseKey = null, SupabaseOptions? options = null)
{
    private static readonly Dictionary<string, Db> Sources = [];
    private readonly Db _db = Source(supabaseUrl);

    public SupabaseOptions Options { get; } = options ?? new();

    public Gotrue.Client Auth => field ??= CreateAuth();

    public Realtime.Client Realtime { get; } = new();

    public Storage.Client Storage => field ??= new(Options.StorageRoot);

    public PostgrestClient Postgrest => field ??= new(_db, Realtime, () => Auth.CurrentUser?.Id);

    public async Task<Client> InitializeAsync()
    {
        Auth.LoadSession();
        await Auth.RetrieveSessionAsync();
        return this;
    }

    public Table<T> From<T>() where T : BaseModel, new() => Postgrest.Table<T>();

    public Task<BaseResponse> Rpc(string procedureName, object? parameters) => Postgrest.Rpc(procedureName, parameters);

    private Gotrue.Client CreateAuth()
    {
        var auth = new Gotrue.Client(_db, Options.MailFolder);
        if (Options.SessionHandler is { } persistence) auth.SetPersistence(persistence);
        return auth;
    }

    private static Db Source(string connectionString)
    {
        lock (Sources)
        {
            if (!Sources.TryGetValue(connectionString, out var db)) Sources[connectionString] = db = new Db(connectionString);
            return db;
        }
    }
}
