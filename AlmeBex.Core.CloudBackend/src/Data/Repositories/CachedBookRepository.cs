/*
 * Wraps a book repository so that reads fall back to the local mirror when the device is offline
 * or nobody is signed in, while every write needs both sign-in and connectivity. Each read checks
 * CanAskServer when it is called and asks either the inner repository or the mirror. Each write
 * calls RequireOnline first and only then hands the call to the inner repository unchanged. The
 * inner repository's Changed events are re-raised from this wrapper, so listeners subscribe here.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Licensing.Contracts;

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

        // Re-raises with this wrapper as the sender. The handler is never detached, so the inner
        // repository keeps this wrapper reachable for as long as the inner repository lives.
        _inner.Changed += (_, e) => Changed?.Invoke(this, e);
    }

    public event EventHandler<RepositoryChangedEventArgs<Book>>? Changed;

    /// <summary>
    /// This is read again on every call, so two calls in a row can be served by different sources
    /// if sign-in or connectivity changes between them.
    /// </summary>
    private bool CanAskServer => _auth.IsAuthenticated && _conn.IsOnline;

    // One place that turns "can't serve this write online" into the single
    // catchable OperationCanceledException the ViewModel layer expects:
    // unauthenticated and offline both mean the write can't be served.
    private void RequireOnline()
    {
        if (!_auth.IsAuthenticated)
        {
            throw new OperationCanceledException("Not signed in");
        }
        if (!_conn.IsOnline)
        {
            throw new OperationCanceledException("Device is offline");
        }
    }

    /// <summary>
    /// Offline, a lookup goes to the mirror. What an unknown id yields then depends on the mirror,
    /// not on this method.
    /// </summary>
    public async Task<Book> GetByIdAsync(Guid bookId, CancellationToken ct = default) =>
        CanAskServer ? await _inner.GetByIdAsync(bookId, ct) : await _mirror.GetBookAsync(bookId, ct);

    public async Task<IReadOnlyList<Book>> GetForCurrentUserAsync(BookFilter? filter = null, CancellationToken ct = default)
    {
        if (CanAskServer) return await _inner.GetForCurrentUserAsync(filter, ct);
        // Offline, the server's filtering is redone in memory. A null filter hides archived books
        // (those with DeletedAt set) and does not filter by type. For example, IncludeArchived
        // true with ContentType Book returns every Book-typed row, archived ones included.
        return (await MirrorBooksAsync(ct))
            .Where(b => filter?.IncludeArchived == true || b.DeletedAt is null)
            .Where(b => filter?.ContentType is not { } type || b.ContentType == type)
            .ToList();
    }

    public async Task<IReadOnlyList<Book>> GetArchivedForCurrentUserAsync(CancellationToken ct = default)
    {
        if (CanAskServer) return await _inner.GetArchivedForCurrentUserAsync(ct);
        // Offline, archived books are the rows with DeletedAt set, ordered with the most recently
        // archived first.
        return (await MirrorBooksAsync(ct)).Where(b => b.DeletedAt is not null).OrderByDescending(b => b.DeletedAt).ToList();
    }

    /// <summary>The mirror holds only the family's own books, so offline there are no granted ones.</summary>
    public async Task<IReadOnlyList<Book>> GetForGrantedReadersAsync(CancellationToken ct = default) =>
        CanAskServer ? await _inner.GetForGrantedReadersAsync(ct) : [];

    /// <summary>
    /// These write methods are not async, so RequireOnline throws at the call itself rather than
    /// inside the returned Task. A caller that keeps the task without awaiting it still sees the
    /// exception at once.
    /// </summary>
    public Task<Guid> CreateDraftAsync(NewBookDraft draft, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.CreateDraftAsync(draft, ct);
    }

    public Task UpdateMetadataAsync(Guid bookId, BookMetadataPatch patch, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.UpdateMetadataAsync(bookId, patch, ct);
    }

    public Task UpdatePageTextAsync(Guid pageId, string referenceText, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.UpdatePageTextAsync(pageId, referenceText, ct);
    }

    public Task<AtomicImportCreation> ImportAtomicAsync(AtomicBookImport import, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.ImportAtomicAsync(import, ct);
    }

    public Task FinishAtomicImportAsync(Guid bookId, int pageCount, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.FinishAtomicImportAsync(bookId, pageCount, ct);
    }

    public Task PublishAsync(Guid bookId, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.PublishAsync(bookId, ct);
    }

    public Task<DuplicateCheckResult> CheckDuplicateAsync(string contentHash, string coverPHash, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.CheckDuplicateAsync(contentHash, coverPHash, ct);
    }

    public Task<string> SetCoverAsync(Guid bookId, Stream coverImage, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.SetCoverAsync(bookId, coverImage, ct);
    }

    public Task<BookDeletionResult> DeleteAsync(Guid bookId, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.DeleteAsync(bookId, ct);
    }

    public Task RestoreAsync(Guid bookId, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.RestoreAsync(bookId, ct);
    }

    /// <summary>
    /// With no known family id, the result is an empty list rather than an error, so offline reads
    /// simply show nothing.
    /// </summary>
    private async Task<IReadOnlyList<Book>> MirrorBooksAsync(CancellationToken ct) =>
        await _auth.GetFamilyIdAsync(ct) is { } familyId ? await _mirror.GetFamilyBooksAsync(familyId, ct) : [];
}
