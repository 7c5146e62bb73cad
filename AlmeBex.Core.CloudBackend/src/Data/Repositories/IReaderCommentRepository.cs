using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Teacher↔student comments (schema v27). Students read results + delta
    /// and manage the comments they write; teachers read/add/edit/delete on
    /// any reader's work via the per-reader comment RPCs. Every method
    /// marshals to the main thread — call only from the UI thread. A
    /// repository is cheap — <see cref="CloudBackendServices.Get{TRepo}"/>
    /// builds a fresh one from the client's current (authenticated) state.
    /// </summary>
    public interface IReaderCommentRepository
    {
        /// <summary>
        /// Raised in-process after a create/edit/soft-delete/restore (v28
        /// soft-delete), with a <see cref="DataChangeOrigin.SameAccount"/>
        /// Fetched by id afterwards (a SELECT under the caller's own policy —
        /// the student for their reader's comments, the teacher for their
        /// students'). See <see cref="RepositoryChangedEventArgs{T}"/>.
        /// </summary>
        event EventHandler<RepositoryChangedEventArgs<Models.ReaderComment>>? Changed;

        /// <summary>
        /// The surviving comments on a reader's work (oldest-first), for the UI
        /// thread: own-account view only, since the teacher-facing read surface
        /// is <see cref="ListTargetsAsync"/> + <see cref="EditAsync"/> /
        /// <see cref="DeleteAsync"/> (which carry staleness, audit-on-edit).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderComment>> ListForReaderAsync(System.Guid readerId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Add a comment. A student writes about their own work
        /// (<paramref name="readerId"/> = their auth id); a teacher writes about
        /// a student's work via the <c>add_reader_comment</c> RPC — which
        /// defaults the audience to everyone and, for
        /// <see cref="CommentAudience.TeachersChosen"/> audiences, links the
        /// lean teacher panel (v38; requires an active grant to each).
        /// Returns the new comment id.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<System.Guid> AddAsync(System.Guid readerId, string body, Teaching.CommentAnchor? anchor,
            Teaching.CommentAudience audience,
            IReadOnlyList<System.Guid>? teacherIds = null,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The three commentable targets for a reader's work, via the
        /// <c>last_reader_*</c> RPCs (schema v29): the most recent recall check,
        /// writing review and spelling session, each with its newest comment and
        /// reply count. Direction-aware — a student reads their own; a teacher
        /// reads a granted student's. Absent targets are omitted.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderCommentTarget>> ListTargetsAsync(System.Guid readerId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Edit a comment's body via the <c>edit_reader_comment</c> RPC, which
        /// audits the prior body into <c>reader_comment_revisions</c> first.
        /// Either party may edit. Returns the comment id.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<System.Guid> EditAsync(System.Guid commentId, string body,
            Teaching.CommentAudience? audience = null, IReadOnlyList<System.Guid>? teacherIds = null,
            System.Threading.CancellationToken ct = default);

        /// <summary>Soft-delete: sets deleted_at, hiding the comment
        /// everywhere (student panel, teacher list) until
        /// <see cref="RestoreAsync"/>. Author-only via RLS; the orphan
        /// sweep (v31) waits out the 7-day recovery window before
        /// purging.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task DeleteAsync(System.Guid commentId, System.Threading.CancellationToken ct = default);

        /// <summary>Clear deleted_at — bring a soft-deleted comment back
        /// (v28 soft-delete, author-only via RLS).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task RestoreAsync(System.Guid commentId, System.Threading.CancellationToken ct = default);
    }
}
