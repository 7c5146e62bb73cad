/*
 * Serves assignment reads and writes against Supabase. The constructor subscribes to realtime
 * changes on the assignment rows and turns each change into a Changed event, and it registers a
 * realtime disconnect with the connection gate. The list methods build a Postgrest query on
 * SupabaseAssignmentRow, sort it newest counts_from first, and share FetchAsync to run it and map
 * the rows. The write methods call named RPCs with p_-prefixed arguments. A permission refusal, as
 * recognised by IsNotAllowed, becomes an InvalidOperationException carrying a fixed message, and
 * other failures propagate unchanged.
 */
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using System.Text.Json.Serialization;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using Constants = Supabase.Postgrest.Constants;
using RealtimeConstants = Supabase.Realtime.Constants;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed assignment repository.
///
/// Reads come from the fused <c>assignment_progress</c> rows, so each
/// assignment already carries its progress counters.
///
/// Writes go through the <c>create_assignment</c> / <c>edit_assignment</c> /
/// <c>cancel_assignment</c> / <c>mark_done_manually</c> RPCs, which verify the
/// caller. A caller without permission gets an
/// <see cref="InvalidOperationException"/>.
/// </summary>
public sealed partial class SupabaseAssignmentRepository : IAssignmentRepository
{
    /// <summary>
    /// IsNotAllowed looks for this text in the exception message, ordinally and case-sensitively,
    /// when the SQLSTATE is not 42501.
    /// </summary>
    private const string NotAllowedToken = "not_allowed";
    /// <summary>
    /// This is the user-facing text for every rethrown permission refusal, and the server exception
    /// stays attached as the inner exception.
    /// </summary>
    private const string NotAllowedMessage = "You don't have permission to do that.";

    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseAssignmentRepository> _logger;

    public SupabaseAssignmentRepository(
        Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseAssignmentRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
        // RealtimeConnectionGate.OrNoOp yields the gate used below, so the constructor can work
        // with it whatever realtimeGate was passed.
        var gate = RealtimeConnectionGate.OrNoOp(realtimeGate);

        // Realtime: watch the fused rows and fan out the assignment, which
        // already carries its progress.
        _supabase.From<SupabaseAssignmentRow>()
            .On(PostgresChangesOptions.ListenType.All, OnAssignmentChanged);
        // The callback disconnects the whole Supabase realtime client, not just the subscription
        // set up above.
        gate.Extend(() => _supabase.Realtime.Disconnect());
    }

    /// <summary>
    /// The event args hold one mapped assignment for inserts and updates, and an empty array for
    /// deletes or for rows that could not be mapped.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<Assignment>>? Changed;

    private void OnAssignmentChanged(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        var model = change.Model<SupabaseAssignmentRow>();
        var assignment = model?.ToModel();

        // An empty list carries no id, so subscribers cannot tell a delete apart from a payload
        // that did not map to a model.
        Changed?.Invoke(this, new RepositoryChangedEventArgs<Assignment>(
                assignment is not null && change.Payload?.Data?.Type != RealtimeConstants.EventType.Delete
                    ? [assignment]
                    : Array.Empty<Assignment>()
            ));
    }

    public async Task<IReadOnlyList<Assignment>> ListForFamilyAsync(
        bool includeCancelled = false, CancellationToken ct = default)
    {
        var query = _supabase.From<SupabaseAssignmentRow>()
            .Order("counts_from", Constants.Ordering.Descending);
        // The Is operator with a null value filters for cancelled_at being null, which drops
        // cancelled rows; includeCancelled true keeps both kinds.
        if (!includeCancelled)
            query = query.Filter("cancelled_at", Constants.Operator.Is, (string?)null);

        return await FetchAsync(query, ct);
    }

    public async Task<IReadOnlyList<Assignment>> GetAssignmentsForMemberAsync(CancellationToken ct)
    {
        // This filter uses the Supabase session's user id, while ListSetByMeAsync uses
        // IAuthService. It has no cancelled filter, so cancelled assignments are returned too.
        var query = _supabase.From<SupabaseAssignmentRow>()
            .Filter("reader_id", Constants.Operator.Equals, _supabase.Auth.CurrentUser?.Id)
            .Order("counts_from", Constants.Ordering.Descending);

        return await FetchAsync(query, ct);
    }

    public async Task<IReadOnlyList<Assignment>> ListForReaderAsync(
        Guid readerId, bool includeCancelled = false, CancellationToken ct = default)
    {
        // The reader Guid is sent as its string form to match the reader_id column.
        var query = _supabase.From<SupabaseAssignmentRow>()
            .Filter("reader_id", Constants.Operator.Equals, readerId.ToString())
            .Order("counts_from", Constants.Ordering.Descending);
        if (!includeCancelled)
            query = query.Filter("cancelled_at", Constants.Operator.Is, (string?)null);

        return await FetchAsync(query, ct);
    }

    public async Task<IReadOnlyList<Assignment>> ListSetByMeAsync(CancellationToken ct = default)
    {
        // This matches rows whose author is the current user. Cancelled rows are included.
        var query = _supabase.From<SupabaseAssignmentRow>()
            .Filter("author_id", Constants.Operator.Equals, _auth.CurrentUserId?.ToString())
            .Order("counts_from", Constants.Ordering.Descending);

        return await FetchAsync(query, ct);
    }

    private static async Task<IReadOnlyList<Assignment>> FetchAsync(
        IPostgrestTable<SupabaseAssignmentRow> query, CancellationToken ct)
    {
        // The whole result set is fetched in one request, and the query does no paging.
        var response = await query.Get(ct);
        return response.Models.Select(m => m.ToModel()).ToList();
    }

    public async Task<Guid> CreateAsync(NewAssignment request, CancellationToken ct = default)
    {
        try
        {
            // The dictionary keys must match the RPC's SQL argument names. Null optional fields
            // are sent as null. The due date is formatted with a four-digit year and two-digit
            // month and day, which is the shape SupabaseAssignmentRow parses back. If _auth.Uid
            // has no value, .Value throws InvalidOperationException, and that exception escapes
            // the catch filter unchanged.
            var response = await _supabase.Rpc(
                "create_assignment",
                new Dictionary<string, object?>
                {
                    ["p_reader_id"]       = request.ReaderId,
                    ["p_book_id"]         = request.BookId,
                    ["p_section_index"]   = request.SectionIndex,
                    ["p_activity_kind"]   = request.Kind.ToWireValue(),
                    ["p_score_kind"]      = request.ScoreKind?.ToWireValue(),
                    ["p_target_count"]    = request.TargetCount,
                    ["p_target_score_pct"] = request.TargetScorePct,
                    ["p_stop_early"]      = request.StopEarly,
                    ["p_due_on"]          = request.DueOn?.ToString("yyyy-MM-dd"),
                    ["p_counts_from"]     = request.CountsFrom,
                    ["p_kind"]            = request.Kind.ToWireValue(),
                    ["p_note"]            = request.Note,
                    ["p_family_id"]       = _auth.Uid!.Value.ToString(),
                });

            // The RPC body holds the new id as a quoted JSON string, possibly with surrounding
            // whitespace, so both are trimmed before parsing. An empty body or one that is not a
            // Guid throws instead of returning Guid.Empty.
            return Guid.TryParse(response.Content?.Trim().Trim('"'), out var id)
                ? id
                : throw new InvalidOperationException("Assignment creation returned no id.");
        }
        catch (Exception ex) when (IsNotAllowed(ex))
        {
            throw new InvalidOperationException(NotAllowedMessage, ex);
        }
    }

    public async Task UpdateAsync(AssignmentEdit edit, CancellationToken ct = default)
    {
        try
        {
            // Only these fields go to edit_assignment. Reader, book, section and kinds are not
            // part of an edit.
            await _supabase.Rpc(
                "edit_assignment",
                new Dictionary<string, object?>
                {
                    ["p_assignment_id"]  = edit.Id,
                    ["p_target_count"]   = edit.TargetCount,
                    ["p_target_score_pct"] = edit.TargetScorePct,
                    ["p_stop_early"]     = edit.StopEarly,
                    ["p_due_on"]         = edit.DueOn?.ToString("yyyy-MM-dd"),
                    ["p_note"]           = edit.Note,
                });
        }
        catch (Exception ex) when (IsNotAllowed(ex))
        {
            throw new InvalidOperationException(NotAllowedMessage, ex);
        }
    }

    public async Task CancelAsync(Guid id, string? reason = null, CancellationToken ct = default)
    {
        try
        {
            // The reason may be null, and it is forwarded as given.
            await _supabase.Rpc(
                "cancel_assignment",
                new Dictionary<string, object?>
                {
                    ["p_assignment_id"]  = id,
                    ["p_reason"]        = reason,
                });
        }
        catch (Exception ex) when (IsNotAllowed(ex))
        {
            throw new InvalidOperationException(NotAllowedMessage, ex);
        }
    }

    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            // Only the assignment id is sent.
            await _supabase.Rpc(
                "restore_assignment",
                new Dictionary<string, object?>
                {
                    ["p_assignment_id"] = id,
                });
        }
        catch (Exception ex) when (IsNotAllowed(ex))
        {
            throw new InvalidOperationException(NotAllowedMessage, ex);
        }
    }

    /// <summary>The server's permission refusal (SQLSTATE 42501, hint not_allowed).</summary>
    private static bool IsNotAllowed(Exception ex) =>
        ex is Supabase.Postgrest.Exceptions.PostgrestException pg
        && (pg.Code == "42501" || pg.Message.Contains(NotAllowedToken, StringComparison.Ordinal));

    public async Task MarkDoneAsync(Guid id, bool done = true, CancellationToken ct = default)
    {
        try
        {
            // The done flag is passed through, so setting and clearing the manual mark both go
            // through this one RPC.
            await _supabase.Rpc(
                "mark_done_manually",
                new Dictionary<string, object?>
                {
                    ["p_assignment_id"] = id,
                    ["p_done"]          = done,
                });
        }
        catch (Exception ex) when (IsNotAllowed(ex))
        {
            throw new InvalidOperationException(NotAllowedMessage, ex);
        }
    }
} // class SupabaseAssignmentRepository
