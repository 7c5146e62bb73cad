using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Manager-facing view of pending direct-invites waiting on this family's
/// Invite Family screen. Write paths (create-invite, join-with-code applying
/// an invite, expire) are Supabase RPCs — see deploy/migrations/
/// 009_invites_join_and_rls.sql — and are exposed via the typed actions layer
/// rather than this repository.
/// </summary>
public interface IFamilyInviteRepository
{
    /// <summary>Invites the manager sent; ordered by expires_at ascending so the soonest-to-expire shows first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FamilyInvite>> ListForCurrentFamilyAsync(CancellationToken ct = default);

    /// <summary>Invites addressed at the current user's email (case-insensitive). Used by the joiner's WaitingForAccess screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FamilyInvite>> GetPendingForMeAsync(CancellationToken ct = default);

    /// <summary>Emitted when migration 010's Database Webhook fires after a
    /// row of <c>public.family_invites</c> is written (new invite, accepted,
    /// etc.) and the CloudSyncEngine writes the row into the local cache.</summary>
    event EventHandler<RepositoryChangedEventArgs<FamilyInvite>> Changed;
}
