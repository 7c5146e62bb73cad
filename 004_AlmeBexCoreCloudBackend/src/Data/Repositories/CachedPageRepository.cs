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
    }

    public event System.EventHandler<RepositoryChangedEventArgs<Page>>? Changed;

    /// <summary>
    /// Throws ReadOnlyModeException whenever the connectivity check reports offline.
    /// </summary>
    private void RequireOnline()
    {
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
}
