using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// Implements <see cref="ILocalMirror"/> with EF Core against the local-mirror SQLite
/// file, opening a short-lived scoped <see cref="AlmeBexLocalDbContext"/> per operation
/// from the injected factory.
/// </summary>
public sealed partial class LocalMirror : ILocalMirror
{
    /// <summary>
    /// Being a public const, this value is copied into assemblies that reference it, so they see a
    /// change only after they are rebuilt.
    /// </summary>
    public const int SchemaVersion = 7;

    private const int AnalysisBatchSize = 500;

    private readonly IDbContextFactory<AlmeBexLocalDbContext> _factory;
    private readonly ILogger<LocalMirror> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// A count of one lets only one caller at a time run the guarded section.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Volatile so a thread reading it outside the gate sees another thread's latest write.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// A separate one-slot gate, so writes and schema setup wait on different locks.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly bool _queryCompilationSupported;
    private int _disabledNoticeLogged;

    public bool IsEnabled {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public LocalMirror(IDbContextFactory<AlmeBexLocalDbContext> factory, ILogger<LocalMirror> logger)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public LocalMirror(IDbContextFactory<AlmeBexLocalDbContext> factory, ILogger<LocalMirror> logger, bool queryCompilationSupported)
    {
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public LocalMirror(IDbContextFactory<AlmeBexLocalDbContext> factory, ILogger<LocalMirror> logger, bool queryCompilationSupported, TimeProvider time)
    {
    }

    private bool Disabled {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    }
}
