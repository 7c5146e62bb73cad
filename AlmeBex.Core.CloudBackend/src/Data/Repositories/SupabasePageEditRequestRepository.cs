/*
 * Handles requests to change a page's reference text. Users submit requests that start as pending,
 * and a reviewer either approves them, which copies the proposed text onto the page row, or
 * rejects them. A realtime subscription set up in the constructor turns every change on the
 * page_edit_requests table into a Changed event. Methods that act for a user get the current user
 * id through RequireUserId and throw when nobody is signed in. Approval and rejection share
 * ReviewAsync, which only updates rows that are still pending.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using Supabase;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed partial class SupabasePageEditRequestRepository : IPageEditRequestRepository
{
    private readonly Client _supabase;
    /// <summary>
    /// Supplies the current user id for submitting, reviewing, withdrawing and listing one's own
    /// requests.
    /// </summary>
    private readonly IAuthService _auth;
    private readonly ILogger<SupabasePageEditRequestRepository> _logger;
    /// <summary>
    /// Raised by OnPageEditRequestChanged with the converted row.
    /// </summary>
    public event EventHandler<PageEditRequest>? Changed;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SupabasePageEditRequestRepository(
        Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabasePageEditRequestRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;

        // The subscription is handed to the realtime gate as a factory and is not awaited here.
        // ListenType.All sends inserts, updates and deletes to OnPageEditRequestChanged.
        realtimeGate.SubscribeInBackground("page_edit_requests", () =>
            _supabase.From<SupabasePageEditRequestRow>().On(PostgresChangesOptions.ListenType.All, OnPageEditRequestChanged));
    }

    /// <summary>
    /// RequireUserId runs while the row is being built, so a caller who is not signed in gets an
    /// exception before anything is inserted.
    /// </summary>
    public async Task<Guid> SubmitAsync(Guid pageId, string? proposedText, string? reason, CancellationToken ct = default)
    {
        // Every new request starts as Pending.
        var row = new SupabasePageEditRequestRow { PageId = pageId, SuggestedBy = RequireUserId(), SuggestedAt = DateTimeOffset.UtcNow, ProposedText = proposedText, Reason = reason, Status = PageEditRequestStatuses.Pending };
        var result = await _supabase.From<SupabasePageEditRequestRow>().Insert(row, cancellationToken: ct);
        var inserted = result.Models.FirstOrDefault();
        // Throws rather than returning an empty id when the insert gives no row back.
        if (inserted is null) throw new InvalidOperationException("Page edit request insert returned no row.");
        return inserted.Id;
    }

    public async Task<IReadOnlyList<PageEditRequest>> GetForReviewAsync(CancellationToken ct = default)
    {
        // Returns the pending requests of every user, with no ordering set.
        var result = await _supabase.From<SupabasePageEditRequestRow>()
            .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, PageEditRequestStatuses.Pending)
            .Get(ct);
        return result.Models.Select(ToPageEditRequest).ToList();
    }

    public async Task<int> GetPendingCountForManagerAsync(CancellationToken ct = default)
    {
        // Counts by fetching every pending row. A null model list counts as zero.
        var result = await _supabase.From<SupabasePageEditRequestRow>()
            .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, PageEditRequestStatuses.Pending)
            .Get(ct);
        return result.Models?.Count ?? 0;
    }

    /// <summary>
    /// Marks the request approved and writes its proposed text onto the page.
    /// </summary>
    public async Task ApproveAsync(Guid requestId, string? reviewerNote, CancellationToken ct = default)
    {
        // ReviewAsync runs first, so a request that is not pending throws before the page is
        // touched. The page's EditedBy and EditedAt come from the updated request row, and a null
        // proposed text is written to the page as it is. These are two separate updates, so if the
        // page update fails, the request is already approved.
        var request = await ReviewAsync(requestId, EditRequestStatus.Approved, reviewerNote, ct);
        await _supabase.From<SupabasePageRow>()
            .Where(p => p.Id == request.PageId)
            .Set(p => p.ReferenceText!, request.ProposedText)
            .Set(p => p.EditedBy!, request.ReviewedBy)
            .Set(p => p.EditedAt!, request.ReviewedAt)
            .Set(p => p.UpdatedAt, DateTimeOffset.UtcNow)
            .Update(cancellationToken: ct);
    }

    /// <summary>
    /// Only the request row changes, and the page is left as it is. It throws in the same way as
    /// approval when the request is not pending.
    /// </summary>
    public async Task RejectAsync(Guid requestId, string? reviewerNote, CancellationToken ct = default) =>
        await ReviewAsync(requestId, EditRequestStatus.Rejected, reviewerNote, ct);

    /// <summary>Only the submitter's own request that is still pending is removed.</summary>
    public async Task WithdrawAsync(Guid requestId, CancellationToken ct = default)
    {
        // The delete result is not checked, so a request that belongs to someone else or was
        // already reviewed stays in place without an error from this method.
        var userId = RequireUserId();
        await _supabase.From<SupabasePageEditRequestRow>()
            .Where(r => r.Id == requestId && r.SuggestedBy == userId && r.Status == EditRequestStatus.Pending)
            .Delete(cancellationToken: ct);
    }

    public async Task<IReadOnlyList<PageEditRequest>> GetMineAsync(CancellationToken ct = default)
    {
        var userId = RequireUserId();
        // Returns the caller's own requests in any status, newest submission first.
        var result = await _supabase.From<SupabasePageEditRequestRow>()
            .Where(r => r.SuggestedBy == userId)
            .Order(r => r.SuggestedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Get(ct);
        return result.Models.Select(ToPageEditRequest).ToList();
    }

    /// <summary>Closes a pending request; throws when there is none with this id.</summary>
    private async Task<SupabasePageEditRequestRow> ReviewAsync(Guid requestId, EditRequestStatus status, string? reviewerNote, CancellationToken ct)
    {
        // Because the filter requires Pending, a second review of the same request matches no row
        // and throws. The reviewer is the current user, and Models holds the row after the update.
        var result = await _supabase.From<SupabasePageEditRequestRow>()
            .Where(r => r.Id == requestId && r.Status == EditRequestStatus.Pending)
            .Set(r => r.Status, status)
            .Set(r => r.ReviewedBy!, RequireUserId())
            .Set(r => r.ReviewedAt!, DateTimeOffset.UtcNow)
            .Set(r => r.ReviewerNote!, reviewerNote)
            .Update(cancellationToken: ct);
        return result.Models.FirstOrDefault()
            ?? throw new InvalidOperationException($"No pending page edit request {requestId}.");
    }

    /// <summary>
    /// Throws when no user id is available rather than returning an empty Guid.
    /// </summary>
    private Guid RequireUserId() => _auth.CurrentUserId ?? throw new InvalidOperationException("Not authenticated.");

    /// <summary>
    /// Copies each field one to one, with no defaults or conversions.
    /// </summary>
    private static PageEditRequest ToPageEditRequest(SupabasePageEditRequestRow row) => new()
    {
        Id = row.Id,
        PageId = row.PageId,
        SuggestedBy = row.SuggestedBy,
        SuggestedAt = row.SuggestedAt,
        ProposedText = row.ProposedText,
        Reason = row.Reason,
        Status = row.Status,
        ReviewedBy = row.ReviewedBy,
        ReviewedAt = row.ReviewedAt,
        ReviewerNote = row.ReviewerNote,
    };

    /// <summary>
    /// Maps the changed row and raises Changed. With no subscriber, nothing happens.
    /// </summary>
    private void OnPageEditRequestChanged(IRealtimeChannel sender, PostgresChangesResponse change) => Changed?.Invoke(this, ToPageEditRequest(change.Model<SupabasePageEditRequestRow>()!));
}

/// <summary>The status a new page edit request starts in.</summary>
internal static class PageEditRequestStatuses
{
    /// <summary>
    /// Alias for EditRequestStatus.Pending, used in the status filters and for new rows.
    /// </summary>
    public const EditRequestStatus Pending = EditRequestStatus.Pending;
}
