using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>The family's members and the family name kept on the admin's row.</summary>
public interface IUserRepository
{
    event EventHandler<RepositoryChangedEventArgs<User>>? Changed;
    event EventHandler<string>? FamilyRenamed;

    Task<IReadOnlyList<User>> GetByFamilyIdAsync(Guid familyId, CancellationToken ct);
    /// <summary>Every member the signed-in user may see (their family).</summary>
    Task<IReadOnlyList<User>> GetAllAsync(CancellationToken ct = default);
    Task DemoteAdminAsync(Guid userId, CancellationToken ct);
    Task UpdateProfileAsync(Guid userId, string? displayName, CancellationToken ct);
    /// <summary>Removes a member from the family (sets <c>removed_at</c>) or, with <paramref name="removed"/> false, restores them.</summary>
    Task SetRemovedAsync(Guid userId, bool removed, CancellationToken ct);
    Task<string?> GetNameAsync(CancellationToken ct);
    Task SetNameAsync(string? name, CancellationToken ct);
}
