using Microsoft.Extensions.Logging;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Models;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Cloud <see cref="ISessionRepository"/> implementation built on Supabase (PostgREST)
/// with Gotrue auth. Realtime row changes are forwarded to <see cref="Changed"/>.
/// </summary>
public sealed partial class SupabaseSessionRepository : ISessionRepository
{
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly IBlobStorageService _blob;
    private readonly EdgeFunctionClient _edge;
    private readonly ILogger<SupabaseSessionRepository> _logger;

    /// <summary>
    /// FamilyMaxRows equals ten pages of FamilyPageSize (5000 / 500 = 10).
    /// </summary>
    public const int FamilyPageSize = 500;
    public const int FamilyMaxRows = 5000;
    private const int ScoreBatchSize = 50;
    private const int AlignmentBatchSize = 60;

    public SupabaseSessionRepository(
        Supabase.Client supabase,
        IAuthService auth,
        IBlobStorageService blob,
        IRealtimeConnectionGate realtimeGate,
        EdgeFunctionClient edge,
        ILogger<SupabaseSessionRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _blob = blob;
        _edge = edge;
        _logger = logger;

        // Subscribe is handed to the gate rather than called here, so the gate decides when the
        // realtime subscription starts.
        realtimeGate.Gate(Subscribe);
    }

    /// <summary>
    /// Raised when a cloud session row changes.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<ReadingSession>>? Changed;

    #region Realtime

    private void HandleRealtime(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        // Changes to tables other than ReadingSession only signal a re-query.
        if (!string.Equals(change.Payload?.Data?.Table, "ReadingSession", StringComparison.OrdinalIgnoreCase))
        {
            // A missing payload or table name also lands here, since a null table never equals
            // "ReadingSession".
            Changed?.Invoke(this, RepositoryChangedEventArgs<ReadingSession>.Empty);
            return;
        }

        // Delete events read OldModel and keep only the Id, so listeners get a stub session. An
        // unknown event type or a row that fails to map yields null.
        var affected = change.Payload?.Data?.Type switch
        {
            Supabase.Realtime.Constants.EventType.Insert => change.Model<SupabaseSessionRow>() is { } insertRow
                ? new[] { MapSession(insertRow) }
                : null,
            Supabase.Realtime.Constants.EventType.Update => change.Model<SupabaseSessionRow>() is { } updateRow
                ? new[] { MapSession(updateRow) }
                : null,
            Supabase.Realtime.Constants.EventType.Delete => change.OldModel<SupabaseSessionRow>() is { } deleteRow
                ? new[] { new ReadingSession { Id = deleteRow.Id } }
                : null,
            _ => null,
        };
        // Raised even when affected is null, so listeners still learn that something changed.
        Changed?.Invoke(this, RepositoryChangedEventArgs<ReadingSession>.Withheld(affected));
    }

    #endregion
}
