using Supabase;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend;

/// <summary>A table query paired with the caller's cancellation token.</summary>
public readonly record struct CancellableTable<T>(IPostgrestTable<T> Table, CancellationToken Ct)
    where T : BaseModel, new();

public static class SupabaseClientExtensions
{
    /// <summary>The signed-in auth user's id (auth.users.id) as text, or null when signed out.</summary>
    public static Task<string?> GetCurrentUserIdAsync(this Client client) =>
        Task.FromResult(client.Auth.CurrentUser?.Id);

    /// <summary>
    /// Claims data the account produced before it was signed in, and reports whether there was any.
    /// This client keeps no data outside the signed-in account (the local mirror is filled from the
    /// cloud, never the other way), so there is never anything to claim.
    /// </summary>
    public static Task<bool> BackfillCurrentUserDataAsync(this Client client, CancellationToken ct = default) =>
        Task.FromResult(false);

    /// <summary>Carries <paramref name="ct"/> along with the query into a repository that runs it later.</summary>
    public static CancellableTable<T> CancellableFor<T>(this IPostgrestTable<T> table, CancellationToken ct)
        where T : BaseModel, new() => new(table, ct);
}
