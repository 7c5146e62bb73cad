using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// The sharing relationship between a student and a teacher (schema v32/v33)
    /// — an invite (student → teacher) or request (teacher → student), with a
    /// statuses lifecycle (pending → active/denied/withdrawn; active → revoked)
    /// and a temporary 1-hour window every 24 hours (<c>temporary_until</c>).
    /// Students see their grants and may also revoke an active one; ending or
    /// accepting goes through the promote_/accept_/decline_/withdraw_/
    /// revoke_reader_access_grant RPCs, which run the proposal↔event actions.
    /// Invites, withdrawals and revocations email teachers (send_teacher_emails,
    /// via the pg_net drain); admit/deny emails students.
    ///
    /// Every method marshals to the main thread (one shared Supabase client);
    /// call only from the UI thread. A repository is cheap —
    /// <see cref="CloudBackendServices.Get{TRepo}"/> builds a fresh one from the
    /// client's current (authenticated) state.
    /// </summary>
    public interface IReaderAccessGrantRepository
    {
        /// <summary>
        /// The grants a student (<paramref name="readerId"/>) has with teachers
        /// — invites, withdrawn/denied/revoked ones, and every teacher's past
        /// hour behind a temporary one included, so the student sees
        /// them respond. Empty for a teacher session (RLS). Plain SELECT; no RPC.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderAccessGrant>> ListForReaderAsync(System.Guid readerId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The grants a teacher holds, as readers see them — empty for a
        /// student/admin session (RLS). Includes their own invites/requests, so
        /// the teacher app can render them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderAccessGrant>> ListForCurrentTeacherAsync(System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The pending invites addressed to the current user, awaiting their
        /// decision.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderAccessGrant>> ListPendingInvitesForMeAsync(System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Student → teacher: invite the teacher registered under
        /// <paramref name="teacherEmail"/> to talk through your reading — they
        /// can then see your work, spellings, profile and success plan until you
        /// end it. Email lookup goes through the
        /// <c>find_teacher_for_access_grant</c> RPC (get_user_by_email) with a
        /// deliberately uniform "not found" outcome. Returns the new grant id.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<System.Guid> InviteTeacherAsync(System.Guid readerId, string teacherEmail, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// TEACHER → student (schema v33): ask to connect with the reader
        /// registered under <paramref name="readerEmail"/>, via the
        /// <c>request_teacher_access_grant</c> RPC — the mirror of
        /// <see cref="InviteTeacherAsync"/>, for the picture book students who
        /// are too young for the reader invite flow. Raises
        /// <see cref="TeacherAccessInviteNotFoundException"/> on the uniform
        /// "no student account with that email" outcome.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task RequestAccessAsync(string readerEmail, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Teacher: accept an invite — via the <c>accept_reader_access_grant</c>
        /// RPC, which promotes them to licensed teacher if needed. RLS requires
        /// the row to be addressed to them and still pending.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task AcceptInviteAsync(System.Guid grantId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Student (schema v33): approve a teacher's request, via the
        /// <c>approve_teacher_access_request</c> RPC — moves the grant to active
        /// and creates the event carrying the teacher's note.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task ApproveRequestAsync(System.Guid grantId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The other side's "no thanks": an invited teacher declines, or a
        /// student declines a teacher request (schema v33) — via the
        /// <c>decline_reader_access_grant</c> RPC. The same RPC resolves
        /// invites and teacher requests.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task DeclineAsync(System.Guid grantId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Cancel an invite/request: the inviter before a decision, or (schema
        /// v33) the non-initiating party before approving —
        /// <c>withdraw_reader_access_grant</c> RPC; pending → withdrawn.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task WithdrawAsync(System.Guid grantId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Un-share, from either side: student revokes a teacher, or teacher
        /// ends their access — via the <c>revoke_reader_access_grant</c> RPC
        /// (either address may call it); active → revoked.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task RevokeAsync(System.Guid grantId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Set this family account's own caption for a reader (a teacher
        /// calls this; no-op otherwise): <paramref name="caption"/> may be
        /// null/empty to clear. Plain UPDATE under RLS — no RPC: the teacher's
        /// own active grant.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetReaderCaptionAsync(System.Guid readerId, string? caption, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Whether the current user may invite/request reader access (schema
        /// v33): an active licensed teacher, or a school-leadership role — via
        /// the <c>can_invite_reader_access</c> RPC. Drives the UI affordances
        /// (the "Read my work" button); the table-level check remains the
        /// authority.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<bool> IsCurrentUserEligibleTeacherAsync(System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The teachers a reader has chosen (schema v45): the reader's ACTIVE
        /// grants displayed in the "Teachers" section. Narrower than
        /// <see cref="ListForReaderAsync"/> — excludes temporary (sharing-
        /// model) grants and non-active grants — so the section and the
        /// manage page agree. Plain SELECT; empty for a teacher session (RLS).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.ReaderTeacherLink>> ListReaderTeachersAsync(System.Guid readerId, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The students whose work the calling TEACHER may read — the "Learners
        /// you're connected to" section. Authorisation comes from
        /// RLS-verified <c>can_access_reader_via_teacher_grant</c> calls from
        /// the reader-owned content tables (computed server-side in the RPC);
        /// the names/emails are the RPC's own deliberately-emasculated columns.
        /// Plain RPC, no event emission — nothing mutates. Empty for a
        /// non-teacher session.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.GrantedReader>> ListMyGrantedReadersAsync(System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Handlers receive a ReaderAccessGrant, the same model the two list methods return, so a
        /// view built from ListForReaderAsync, ListForCurrentTeacherAsync or
        /// ListPendingInvitesForMeAsync can merge the changed row by its id.
        /// ListReaderTeachersAsync and ListMyGrantedReadersAsync return ReaderTeacherLink and
        /// GrantedReader rows instead, so a view built from either cannot be patched from this
        /// payload and has to query again. Those two reads are also narrower than the grant lists,
        /// since the first keeps only active, non-temporary grants. A grant that changes state, for
        /// example from active to revoked, may therefore need to drop out of such a view rather
        /// than be updated in place.
        /// </summary>
        event System.EventHandler<RepositoryChangedEventArgs<Models.ReaderAccessGrant>>? Changed;
    }
}
