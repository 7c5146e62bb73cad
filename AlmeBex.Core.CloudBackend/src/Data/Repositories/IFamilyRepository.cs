using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Family-by-family operations. Currently family management is per-user
/// (a single child account); these methods exist so the Family Manage screen
/// can read/update what the current user belongs to without hardcoding ids.
/// </summary>
public interface IFamilyRepository
{
    /// <summary>The calling user's family. Throws NotFoundException when the user has no family row (post-auth race).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Family> GetCurrentAsync(CancellationToken ct = default);

    /// <summary>
    /// Renames the caller's family. No family id is taken, so it acts on the family GetCurrentAsync
    /// would return.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateNameAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Settings for the caller's family, fetched separately from the Family row itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<FamilySettings> GetSettingsAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes a complete FamilySettings rather than a single field. Start from the object
    /// GetSettingsAsync returned, so values you don't mean to change are sent back as they were.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateSettingsAsync(FamilySettings settings, CancellationToken ct = default);

    /// <summary>
    /// Legacy shared join-code generator (superseded by personal invites for the
    /// named-child invite path, but retained on the repository for any surface
    /// that still wants a reusable family code). Calls the
    /// <c>family_admin_generate_join_code</c> RPC.
    ///
    /// <para>Role-segregation safety net (notes/invite/invite-fix-role.md):
    /// though the named-child save path now uses
    /// <c>FamilyAdminActions.RedeemPersonalJoinCodeAsync</c> (which returns the
    /// code directly without consuming the grant), this method still routes
    /// through the latest branch's role-gate and consume wiring on
    /// <c>family_admin_redeem_join_code</c>: a family with both a live reader
    /// and a live uploader grant that calls this with the wrong role raises
    /// <c>join_code_role_mismatch</c>.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<string> GenerateJoinCodeAsync(UserRole role, TimeSpan validity, CancellationToken ct = default);
}
