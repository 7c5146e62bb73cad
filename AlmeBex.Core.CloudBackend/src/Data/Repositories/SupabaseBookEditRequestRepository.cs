/*
 * Stores user-suggested book metadata edits in the book_edit_requests table and lets reviewers
 * approve or reject them. Construction starts a background subscription that forwards inserts,
 * updates and deletes on the table to the Changed event once the realtime gate reports a
 * connection. Submitting, approving, rejecting, listing one's own requests and withdrawing all
 * read the signed-in user from IAuthService and throw InvalidOperationException when nobody is
 * signed in; the review listing and the pending count do not. Approval also writes the request's
 * proposed fields onto the book through IBookRepository, so the two repositories change together.
 */
using Microsoft.Extensions.Logging;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using Supabase.Postgrest;
using static Supabase.Postgrest.Constants;
using static Supabase.Postgrest.QueryOptions;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed class SupabaseBookEditRequestRepository : IBookEditRequestRepository
{
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly IBookRepository _books;
    private readonly ILogger<SupabaseBookEditRequestRepository> _logger;

    public SupabaseBookEditRequestRepository(Supabase.Client supabase,
        IAuthService auth, IRealtimeConnectionGate realtimeGate, IBookRepository books,
        ILogger<SupabaseBookEditRequestRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _books = books;
        _logger = logger;
        // Not awaited: the constructor returns at once and the subscription completes later, with
        // any failure only logged inside EnsureSubscribedAsync.
        _ = EnsureSubscribedAsync(realtimeGate);
    }

    private async Task EnsureSubscribedAsync(IRealtimeConnectionGate realtimeGate)
    {
        // Any failure while waiting, such as an interruption on shutdown, ends the attempt quietly
        // and no subscription is made.
        try { await realtimeGate.WaitUntilConnectedAsync(CancellationToken.None); }
        catch (Exception ex) { _logger.LogDebug(ex, "[Supabase] Realtime gate wait interrupted (shutdown)."); return; }

        try
        {
            // ListenType.All routes inserts, updates and deletes to HandleRealtime.
            await _supabase.From<SupabaseBookEditRequestRow>()
                .On(PostgresChangesOptions.ListenType.All, HandleRealtime);

            _logger.LogInformation("[Supabase] Subscribed to book_edit_requests changes.");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Supabase] Realtime subscription failed for book_edit_requests.");
        }
    }

    private void HandleRealtime(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        // With no handlers attached, the payload is not parsed at all.
        if (Changed == null) return;

        var eventType = change.Payload?.Data?.Type;
        var row = change.Model<SupabaseBookEditRequestRow>();
        if (row == null) return;

        if (eventType == Supabase.Realtime.Constants.EventType.Delete)
        {
            // For a delete, handlers receive a request whose only set value is Guid.Empty as its
            // Id.
            Changed?.Invoke(this, new BookEditRequest { Id = Guid.Empty });
        }
        else
        {
            Changed?.Invoke(this, new BookEditRequest
            {
                Id = row.Id,
                BookId = row.BookId,
                SuggestedBy = row.SuggestedBy,
                SuggestedAt = row.SuggestedAt,
                ProposedFieldsJson = row.ProposedFields,
                Reason = row.Reason,
                Status = row.Status,
                ReviewedBy = row.ReviewedBy,
                ReviewedAt = row.ReviewedAt,
                ReviewerNote = row.ReviewerNote
            });
        }
    }

    public event EventHandler<BookEditRequest>? Changed;

    public async Task<Guid> SubmitAsync(Guid bookId, string proposedFieldsJson, string? reason, CancellationToken ct = default)
    {
        var userId = _auth.CurrentUserId;
        if (userId is null) throw new InvalidOperationException("Not authenticated.");

        var row = new SupabaseBookEditRequestRow
        {
            BookId = bookId,
            SuggestedBy = userId.Value,
            SuggestedAt = DateTimeOffset.UtcNow,
            ProposedFields = proposedFieldsJson,
            Reason = reason,
            Status = EditRequestStatus.Pending
        };

        // Representation asks the server to return the inserted row, which carries the id the
        // database generated; Models[0] is that row.
        var response = await _supabase.From<SupabaseBookEditRequestRow>()
            .Insert(row, new QueryOptions { Returning = ReturnType.Representation }, ct);
        return response.Models[0].Id;
    }

    public async Task ApproveAsync(Guid requestId, string? reviewerNote, CancellationToken ct = default)
    {
        var userId = _auth.CurrentUserId;
        if (userId is null) throw new InvalidOperationException("Not authenticated.");

        // The book write below runs once per row in response.Models, so when the id matches no row
        // no book is changed; a ProposedFields value that deserializes to null becomes an empty
        // patch.
        var response = await _supabase.From<SupabaseBookEditRequestRow>()
            .Filter("id", Operator.Equals, requestId)
            .Set(r => r.Status, EditRequestStatus.Approved)
            .Set(r => r.ReviewedBy, userId.Value)
            .Set(r => r.ReviewedAt, DateTimeOffset.UtcNow)
            .Set(r => r.ReviewerNote, reviewerNote)
            .Update(cancellationToken: ct);
        // The approved row's proposed fields are a serialized BookMetadataPatch; they are written onto the book.
        foreach (var row in response.Models)
            await _books.UpdateMetadataAsync(row.BookId,
                System.Text.Json.JsonSerializer.Deserialize<BookMetadataPatch>(row.ProposedFields) ?? new(), ct);
    }

    public async Task RejectAsync(Guid requestId, string? reviewerNote, CancellationToken ct = default)
    {
        var userId = _auth.CurrentUserId;
        if (userId is null) throw new InvalidOperationException("Not authenticated.");

        // The same update as ApproveAsync but with Rejected status; the book itself is left
        // unchanged.
        await _supabase.From<SupabaseBookEditRequestRow>()
            .Filter("id", Operator.Equals, requestId)
            .Set(r => r.Status, EditRequestStatus.Rejected)
            .Set(r => r.ReviewedBy, userId.Value)
            .Set(r => r.ReviewedAt, DateTimeOffset.UtcNow)
            .Set(r => r.ReviewerNote, reviewerNote)
            .Update(cancellationToken: ct);
    }

    public async Task<IReadOnlyList<BookEditRequest>> GetForReviewAsync(CancellationToken ct = default)
    {
        // Lists pending requests for every book and every suggester, newest first.
        var response = await _supabase.From<SupabaseBookEditRequestRow>()
            .Filter("status", Operator.Equals, EditRequestStatus.Pending)
            .Order(x => x.SuggestedAt, Ordering.Descending)
            .Get(ct);

        return response.Models.Select(ToBookEditRequest).ToList();
    }

    /// <summary>
    /// Counts by loading the whole pending list rather than asking the server for a count.
    /// </summary>
    public async Task<int> GetPendingCountForManagerAsync(CancellationToken ct = default) =>
        (await GetForReviewAsync(ct)).Count;

    public async Task<IReadOnlyList<BookEditRequest>> GetMineAsync(CancellationToken ct = default)
    {
        var userId = _auth.CurrentUserId ?? throw new InvalidOperationException("Not authenticated.");
        // Newest first, filtered to requests suggested by the signed-in user.
        var response = await _supabase.From<SupabaseBookEditRequestRow>()
            .Where(r => r.SuggestedBy == userId)
            .Order(x => x.SuggestedAt, Ordering.Descending)
            .Get(ct);
        return response.Models.Select(ToBookEditRequest).ToList();
    }

    /// <summary>Only the submitter's own request that is still pending is removed.</summary>
    public async Task WithdrawAsync(Guid requestId, CancellationToken ct = default)
    {
        var userId = _auth.CurrentUserId ?? throw new InvalidOperationException("Not authenticated.");
        // A request that is not the caller's or is no longer pending matches no row, so nothing is
        // deleted and no error is raised.
        await _supabase.From<SupabaseBookEditRequestRow>()
            .Where(r => r.Id == requestId && r.SuggestedBy == userId && r.Status == EditRequestStatus.Pending)
            .Delete(cancellationToken: ct);
    }

    /// <summary>
    /// Shared row-to-model mapping for the list queries; HandleRealtime builds the same model
    /// inline.
    /// </summary>
    private static BookEditRequest ToBookEditRequest(SupabaseBookEditRequestRow r) => new BookEditRequest
        {
            Id = r.Id,
            BookId = r.BookId,
            SuggestedBy = r.SuggestedBy,
            SuggestedAt = r.SuggestedAt,
            ProposedFieldsJson = r.ProposedFields,
            Reason = r.Reason,
            Status = r.Status,
            ReviewedBy = r.ReviewedBy,
            ReviewedAt = r.ReviewedAt,
            ReviewerNote = r.ReviewerNote
        };
}

[Table("book_edit_requests")]
internal class SupabaseBookEditRequestRow : BaseModel
{
    /// <summary>
    /// The false flag leaves Id out of inserts, so the database generates it.
    /// </summary>
    [PrimaryKey("id", false)] public Guid Id { get; set; }
    [Column("book_id")] public Guid BookId { get; set; }
    [Column("suggested_by")] public Guid SuggestedBy { get; set; }
    [Column("suggested_at")] public DateTimeOffset SuggestedAt { get; set; }
    /// <summary>
    /// Kept as a raw JSON string on the row; RawJsonStringConverter handles the column during
    /// serialization, and a new row starts with an empty JSON object.
    /// </summary>
    [Column("proposed_fields")]
    [System.Text.Json.Serialization.JsonConverter(typeof(RawJsonStringConverter))]
    public string ProposedFields { get; set; } = "{}";
    [Column("reason")] public string? Reason { get; set; }
    [Column("status")] public EditRequestStatus Status { get; set; }
    [Column("reviewed_by")] public Guid? ReviewedBy { get; set; }
    [Column("reviewed_at")] public DateTimeOffset? ReviewedAt { get; set; }
    [Column("reviewer_note")] public string? ReviewerNote { get; set; }
}
