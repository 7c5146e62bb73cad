using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Exceptions;
using Supabase.Realtime;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed class SupabaseGameResultRepository : IGameResultRepository
{
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseGameResultRepository> _logger;

    public SupabaseGameResultRepository(
        Supabase.Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseGameResultRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
        // The constructor does not wait for this task. The subscription exists only after the gate
        // reports a connection.
        _ = EnsureRealtimeSubscriptionAsync(realtimeGate);
    }

    /// <summary>
    /// Raised on the caller's path after RecordAsync and DeleteAsync, and from realtime callbacks
    /// in HandleRealtime.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<GameResult>>? Changed;

    public async Task<Guid?> RecordAsync(
        Guid bookId,
        int score,
        int maxScore,
        int cardsPlayed,
        double accuracyPct,
        int? durationMs = null,
        int? sectionIndex = null,
        string? detailsJson = null,
        string? appVersion = null,
        CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(detailsJson))
        {
            _logger.LogInformation(
                "Recording game result with non-null details (accuracyPct={AccuracyPct}, cardsPlayed={CardsPlayed}, maxScore={MaxScore}). Raw details JSON: {DetailsRawJson}",
                accuracyPct,
                cardsPlayed,
                maxScore,
                detailsJson);
        }

        // Unlike the flashcard repository, the auth service is required here, so only a missing
        // token leads to the throw.
        var uid = _auth.TryGetAccessTokenSync()?.UserId
            ?? throw new InvalidOperationException(
                "Cannot record a game result — no control-plane session token. Sign in to a cloud profile first.");

        // Details are stored exactly as given, including null. PlayedAt is the time of this call.
        var row = new SupabaseGameResultRow
        {
            Id = Guid.NewGuid(),
            UserId = uid,
            BookId = bookId,
            Score = score,
            MaxScore = maxScore,
            CardsPlayed = cardsPlayed,
            AccuracyPct = accuracyPct,
            DurationMs = durationMs,
            SectionIndex = sectionIndex,
            Details = detailsJson,
            AppVersion = appVersion,
            PlayedAt = DateTimeOffset.UtcNow
        };

        try
        {
            await _supabase.From<SupabaseGameResultRow>().Insert(row, cancellationToken: ct);
            // The event carries the locally built row, not a server read-back. If a handler throws
            // anything other than PostgrestException, the caller gets that exception even though
            // the row is already stored.
            Changed?.Invoke(this, RepositoryChangedEventArgs<GameResult>.Upsert(row.ToDomain()));
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase rejected the game_results insert: {ex.Message}", ex);
        }

        _logger.LogInformation(
            "Recorded game result {Id} (user={User}, book={Book}, score={Score}/{Max}, {Pct:F1}%)",
            row.Id, uid, bookId, score, maxScore, accuracyPct);

        return row.Id;
    }

    public async Task<IReadOnlyList<GameResult>> QueryAsync(Guid? userId = null, Guid? bookId = null, CancellationToken ct = default)
    {
        Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseGameResultRow> table =
            _supabase.From<SupabaseGameResultRow>();

        if (userId.HasValue)
            table = table.Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId.Value.ToString());

        if (bookId.HasValue)
            table = table.Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.Value.ToString());

        // Newest first in every case, whether or not a filter is applied.
        table = table.Order("played_at", Supabase.Postgrest.Constants.Ordering.Descending);

        // The 500-row cap applies only to a fully unfiltered query; a query filtered by user or
        // book returns every match.
        if (userId is null && bookId is null)
            table = table.Limit(500);

        try
        {
            var response = await table.Get(cancellationToken: ct);
            return response.Models.Select(m => m.ToDomain()).ToArray();
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase query for game results failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns every user's results for the book, oldest first. A null sectionIndex includes all
    /// sections, and a value such as 2 keeps only rows whose section_index is 2.
    /// </summary>
    public async Task<IReadOnlyList<GameResult>> GetForBookAsync(
        Guid bookId,
        int? sectionIndex,
        CancellationToken ct = default)
    {
        try
        {
            var query = _supabase
                .From<SupabaseGameResultRow>()
                .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString());
            if (sectionIndex.HasValue)
                query = query.Filter("section_index", Supabase.Postgrest.Constants.Operator.Equals, sectionIndex.Value.ToString());
            var response = await query
                .Order("played_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get(cancellationToken: ct);
            return response.Models.Select(m => m.ToDomain()).ToArray();
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase query for chapter game results failed: {ex.Message}", ex);
        }
    }

    public async Task DeleteAsync(Guid resultId, CancellationToken ct = default)
    {
        try
        {
            await _supabase.From<SupabaseGameResultRow>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, resultId.ToString())
                .Delete(cancellationToken: ct);
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException(
                $"Supabase rejected the game_results delete: {ex.Message}", ex);
        }
        // Raised only after the delete call returns without a PostgrestException.
        Changed?.Invoke(this, RepositoryChangedEventArgs<GameResult>.Remove(resultId));
    }

    private async Task EnsureRealtimeSubscriptionAsync(IRealtimeConnectionGate realtimeGate)
    {
        await realtimeGate.WaitUntilConnectedAsync().ConfigureAwait(false);
        // The channel name is fixed, so each repository instance asks the realtime client for the
        // same channel.
        RealtimeChannel channel = _supabase.Realtime.Channel("almebex-sync-game-results");
        channel.Register(new PostgresChangesOptions("public", "game_results"));
        // ListenType.All delivers inserts, updates and deletes. The handler is attached before
        // Subscribe, so changes that arrive after subscribing are not missed.
        channel.AddPostgresChangeHandler(PostgresChangesOptions.ListenType.All, HandleRealtime);
        await channel.Subscribe();
        _logger.LogInformation("Subscribed to Supabase Realtime for public.game_results.");
    }

    private void HandleRealtime(Supabase.Realtime.Interfaces.IRealtimeChannel sender,
        PostgresChangesResponse change)
    {
        // Event types other than these three fall through the switch, and nothing is raised for
        // them.
        switch (change.Event)
        {
            case Supabase.Realtime.Constants.EventType.Insert:
            case Supabase.Realtime.Constants.EventType.Update:
                {
                    // A model that cannot be read from the change raises nothing and is not
                    // logged.
                    var model = change.Model<SupabaseGameResultRow>();
                    if (model is not null)
                        Changed?.Invoke(this,
                            RepositoryChangedEventArgs<GameResult>.Upsert(model.ToDomain()));
                    break;
                }
            case Supabase.Realtime.Constants.EventType.Delete:
                {
                    // Deletes are handled by id only, because a delete event carries no new row to
                    // map. An unreadable id logs the keys that were present and raises nothing.
                    var id = RealtimeRowReading.TryReadGuid(change, "id");
                    if (id is not null)
                        Changed?.Invoke(this,
                            RepositoryChangedEventArgs<GameResult>.Remove(id.Value));
                    else
                        _logger.LogWarning(
                            "Game-result realtime Delete with unreadable id (keys: {Keys}).",
                            RealtimeRowReading.DescribeKeys(change));
                    break;
                }
        }
    }
}
