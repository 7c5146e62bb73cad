/*
 * Wraps another page repository and chooses its source by the connectivity check at each call.
 * While online, every call passes straight through to the wrapped store. While offline, reads come
 * from the local mirror, and every write throws ReadOnlyModeException before the wrapped store is
 * reached. Change events from the wrapped store are re-raised with this wrapper as their sender.
 */
using System;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed class CachedPageRepository : IPageRepository
{
    private readonly IPageRepository _inner;
    private readonly ILocalMirror _mirror;
    private readonly IConnectivity _conn;
    private readonly ILogger<CachedPageRepository> _logger;
    /// <summary>
    /// Optional; it stays null when the caller does not pass it.
    /// </summary>
    private readonly ICurrentFamilyContext? _family;

    public CachedPageRepository(
        IPageRepository inner,
        ILocalMirror mirror,
        IConnectivity conn,
        ILogger<CachedPageRepository> logger,
        ICurrentFamilyContext? family = null)
    {
        _inner = inner;
        _mirror = mirror;
        _conn = conn;
        _logger = logger;
        _family = family;
        // Subscribing in the constructor means the wrapped store's changes reach this wrapper's
        // listeners from construction onward, including changes made through other references to
        // that store.
        _inner.Changed += OnInnerChanged;
    }

    public event System.EventHandler<RepositoryChangedEventArgs<Page>>? Changed;

    /// <summary>
    /// Throws ReadOnlyModeException whenever the connectivity check reports offline.
    /// </summary>
    private void RequireOnline()
    {
        // Connectivity is read fresh on every call, so a device that drops offline between two
        // writes lets the first write through and blocks the second.
        if (_conn.IsOffline)
            throw new ReadOnlyModeException("create, update, or lock pages");
    }

    /// <summary>
    /// Re-raises the wrapped store's change with this wrapper as sender, so listeners see the
    /// wrapper instead of the inner store; with no listeners it does nothing.
    /// </summary>
    private void OnInnerChanged(object? sender, RepositoryChangedEventArgs<Page> e)
    {
        if (Changed is not null) Changed(this, e);
    }

    /// <summary>Online from the server; offline from the local mirror.</summary>
    public Task<IReadOnlyList<Page>> GetForBookAsync(Guid bookId, CancellationToken ct = default) =>
        _conn.IsOffline ? _mirror.GetBookPagesAsync(bookId, ct) : _inner.GetForBookAsync(bookId, ct);

    /// <summary>
    /// The offline path rebuilds the counts from the mirror, one page lookup per book. A book with
    /// no mirrored pages is left out of the result instead of being mapped to zero. For example, if
    /// book A has 3 mirrored pages and book B has none, the result is {A: 3}. A book id that
    /// appears twice is looked up twice and writes the same key.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetPageCountsAsync(IReadOnlyCollection<Guid> bookIds, CancellationToken ct = default)
    {
        if (!_conn.IsOffline) return await _inner.GetPageCountsAsync(bookIds, ct).ConfigureAwait(false);
        var counts = new Dictionary<Guid, int>();
        foreach (var bookId in bookIds)
            if ((await _mirror.GetBookPagesAsync(bookId, ct).ConfigureAwait(false)).Count is > 0 and var n)
                counts[bookId] = n;
        return counts;
    }

    public Task<Guid> CreateAsync(Guid bookId, int pageNumber, string referenceText, string imageBlobPath,
        string textSource = null, CancellationToken ct = default)
    {
        // These methods are not async, so the offline exception is thrown by the call itself
        // rather than stored in a returned task. Any wrapping in try/catch must therefore cover
        // the call expression.
        RequireOnline();
        return _inner.CreateAsync(bookId, pageNumber, referenceText, imageBlobPath, textSource, ct);
    }

    public Task ImportBatchAtomicAsync(Guid bookId, ReplaceMode mode, IEnumerable<ImportedPageRow> pages, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.ImportBatchAtomicAsync(bookId, mode, pages, ct);
    }

    public Task<Guid> InsertPageAtAsync(Guid bookId, int position, string referenceText, string imageBlobPath, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.InsertPageAtAsync(bookId, position, referenceText, imageBlobPath, ct);
    }

    public Task MovePageAsync(Guid pageId, int newPosition, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.MovePageAsync(pageId, newPosition, ct);
    }

    public Task<int> UpdateImageAsync(Guid pageId, string imageBlobPath, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.UpdateImageAsync(pageId, imageBlobPath, ct);
    }

    /// <summary>
    /// The expectedVersion value is forwarded untouched. Any version comparison belongs to the
    /// wrapped store, and the wrapper adds no check of its own.
    /// </summary>
    public Task<int> UpdateTextAsync(Guid pageId, int expectedVersion, string referenceText, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.UpdateTextAsync(pageId, expectedVersion, referenceText, ct);
    }

    public Task<int> UpdateContentAsync(Guid pageId, int expectedVersion, string referenceText, string pinyin,
        string englishTranslation, bool? skipped = null, string textSource = null, string printedPinyin = null,
        CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.UpdateContentAsync(pageId, expectedVersion, referenceText, pinyin, englishTranslation,
            skipped, textSource, printedPinyin, ct);
    }

    /// <summary>
    /// Deleting is blocked offline like the other writes, and it raises the same exception message.
    /// </summary>
    public Task DeleteAsync(Guid pageId, CancellationToken ct = default)
    {
        RequireOnline();
        return _inner.DeleteAsync(pageId, ct);
    }
}

/// <summary>A write attempted while offline, when cached data is read-only.</summary>
public sealed class ReadOnlyModeException(string action)
    : OperationCanceledException($"Offline: can't {action} until the device is back online.");
