using System.Text.Json;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Licensing;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Options;
using AlmeBex.Licensing.Contracts;
using static AlmeBex.Core.CloudBackend.Data.Repositories.OutboxMapping;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Thrown when a book update is rejected because the book changed
/// since this client last synced it.
/// </summary>
public sealed class BookConcurrencyException : Exception
{
    private readonly Guid _bookId;
    private readonly int _attempts;

    public Guid BookId => _bookId;
    public int Attempts => _attempts;
}

/// <summary>
/// Caching IBookRepository over an inner repository and the local mirror.
/// When signed in and online the inner repository is asked and its
/// Changed events are forwarded; otherwise the mirror is served.
/// </summary>
public sealed partial class CachedBookRepository : IBookRepository
{
    private readonly IBookRepository _inner;
    private readonly ILocalMirror _mirror;
    private readonly IConnectivity _conn;
    private readonly IAuthService _auth;
    private readonly ILogger<CachedBookRepository> _logger;

    public CachedBookRepository(
        IBookRepository inner,
        ILocalMirror mirror,
        IConnectivity conn,
        IAuthService auth,
        ILogger<CachedBookRepository> logger)
    {
        _inner = inner;
        _mirror = mirror;
        _conn = conn;
        _auth = auth;
        _logger = logger;

        // Re-raised with this repository as sender, so subscribers see the cache as the source
        // whether the change came online or not.
        _inner.Changed += (_, e) => Changed?.Invoke(this, e);
    }

    public event EventHandler<RepositoryChangedEventArgs<Book>>? Changed;

    /// <summary>
    /// Both checks must pass; either one false sends reads to the local mirror.
    /// </summary>
    private bool CanAskServer => _auth.IsAuthenticated && _conn.IsOnline;

    // One place that turns "can't serve this write online" into the single
    // catchable OperationCanceledException the ViewModel layer expects:
    // unauthenticated and offline both mean the write can't be served.
    private void RequireOnline()
    {
        // Sign-in is checked first, so a signed-out device that is also offline reports "Not
        // signed in".
        if (!_auth.IsAuthenticated)
        {
            throw new OperationCanceledException("Not signed in");
        }
        if (!_conn.IsOnline)
        {
            throw new OperationCanceledException("Device is offline");
        }
    }
}
