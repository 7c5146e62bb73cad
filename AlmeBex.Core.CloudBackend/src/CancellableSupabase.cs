using Supabase;

namespace AlmeBex.Core.CloudBackend;

/// <summary>
/// Wraps a Supabase <see cref="Client"/> with a caller-supplied
/// <see cref="CancellationToken"/>. The cloud repositories are shared
/// process-wide and outlive any one request. With this wrapper they can
/// abandon their HTTP round-trip as soon as that request's caller goes away.
/// </summary>
public readonly struct CancellableSupabase
{
    /// <summary>
    /// Internal, so only code inside this assembly can pair a client with a token.
    /// </summary>
    private readonly Client _client;
    private readonly CancellationToken _ct;

    internal CancellableSupabase(Client client, CancellationToken ct)
    {
        _client = client;
        _ct = ct;
    }
}
