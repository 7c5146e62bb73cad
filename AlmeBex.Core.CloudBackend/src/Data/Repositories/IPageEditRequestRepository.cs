using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Edit-request queue surface. Non-managers call <see cref="SubmitAsync"/> to
/// propose a correction; managers call <see cref="ApproveAsync"/> /
/// <see cref="RejectAsync"/> to resolve. The wire-level RPCs (guard_book_provenance,
/// review_edit_request) live in deploy/migrations/023_edit_requests_rpc.sql.
/// </summary>
public interface IPageEditRequestRepository
{
    /// <summary>
    /// Inserts a pending edit request. Server rejects the call if the caller is
    /// not a member of the book's family, or if the book is already approved.
    /// Returns the new request id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> SubmitAsync(Guid pageId, string proposedText, string reason,
        CancellationToken ct = default);

    /// <summary>
    /// Manager-only — server binds reviewer_user_id to auth.uid() and applies
    /// the proposal to the target page. Throws if the caller is not a
    /// library_manager in the book's source family.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task ApproveAsync(Guid requestId, string reviewerNote, CancellationToken ct = default);

    /// <summary>
    /// Manager-only counterpart of ApproveAsync: it closes the request without applying the
    /// proposed text to the page.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task RejectAsync(Guid requestId, string reviewerNote, CancellationToken ct = default);

    /// <summary>
    /// Submitter pulls their own pending proposal back. Server-side UPDATE
    /// bypasses RLS via the service role; caller still must own the row.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task WithdrawAsync(Guid requestId, CancellationToken ct = default);

    /// <summary>
    /// Count of pending requests visible to the caller's family. Used by
    /// the picker tile badge so the manager sees the queue depth without
    /// double-trip-ing the full preview list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<int> GetPendingCountForManagerAsync(CancellationToken ct = default);

    /// <summary>Pending requests visible to the manager — RLS scopes book-source family by family_id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PageEditRequest>> GetForReviewAsync(CancellationToken ct = default);

    /// <summary>
    /// Requests the caller submitted. Identity comes from the session, so there is no user id
    /// parameter. WithdrawAsync applies only to the ones still pending.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PageEditRequest>> GetMineAsync(CancellationToken ct = default);

    /// <summary>
    /// Raised with the bare PageEditRequest rather than RepositoryChangedEventArgs, so handlers get
    /// the row but no change kind.
    /// </summary>
    event EventHandler<PageEditRequest> Changed;
}
