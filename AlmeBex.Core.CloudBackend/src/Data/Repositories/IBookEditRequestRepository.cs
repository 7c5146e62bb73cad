using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Book-metadata edit-request queue (cloud approval-workflow). A
/// non-manager proposes a corrected title/author/level/category; the family's
/// library manager approves (the book's metadata is corrected) or rejects.
/// Mirrors PageEditRequestRepository.
/// </summary>
public interface IBookEditRequestRepository
{
    /// <summary>Propose a correction: <paramref name="proposedFieldsJson"/> is a serialized
    /// <see cref="BookMetadataPatch"/> with its null members left out ({"Title": ..., "Author": ...}). Returns the new
    /// request id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> SubmitAsync(Guid bookId, string proposedFieldsJson, string reason,
        CancellationToken ct = default);

    /// <summary>Manager approves — the signed-in user is recorded as reviewer and
    /// the proposed fields are applied to the book.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task ApproveAsync(Guid requestId, string reviewerNote, CancellationToken ct = default);

    /// <summary>
    /// Manager-only counterpart of ApproveAsync: it resolves the request without the proposed
    /// correction being applied to the book.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task RejectAsync(Guid requestId, string reviewerNote, CancellationToken ct = default);

    /// <summary>Submitter pulls their own pending proposal back. Service role only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task WithdrawAsync(Guid requestId, CancellationToken ct = default);

    /// <summary>Count of pending requests in the caller's family. Used to
    /// badge the Library Volunteers tile for the manager. `head: true,
    /// count: exact` returns zero rows — we read the Content-Range header.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<int> GetPendingCountForManagerAsync(CancellationToken ct = default);

    /// <summary>Pending requests visible to the manager — RLS scopes via family.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<BookEditRequest>> GetForReviewAsync(CancellationToken ct = default);

    /// <summary>
    /// The caller's own submissions. There is no user id parameter, so identity comes from the
    /// signed-in session.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<BookEditRequest>> GetMineAsync(CancellationToken ct = default);

    /// <summary>
    /// Raised with the bare BookEditRequest rather than RepositoryChangedEventArgs, so handlers get
    /// the row with no change-kind wrapper.
    /// </summary>
    event EventHandler<BookEditRequest> Changed;
}
