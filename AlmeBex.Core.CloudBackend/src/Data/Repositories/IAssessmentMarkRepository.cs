using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// The assessment marks.
/// One row per (user, language, month); <see cref="AddAsync"/> is first-wins.
/// </summary>
public interface IAssessmentMarkRepository
{
    Task<IReadOnlyList<AssessmentMark>> GetForUserAsync(Guid userId, CancellationToken ct = default);

    /// <summary>Inserts unless a mark for (user, language, month) exists — first wins.</summary>
    Task<AssessmentMark> AddAsync(AssessmentMark mark, CancellationToken ct = default);

    /// <summary>
    /// Deletes by the same (user, language, month) key that makes a mark unique. After this,
    /// AddAsync can insert a new first mark for that key.
    /// </summary>
    Task DeleteAsync(Guid userId, string language, DateOnly reportMonth,
        CancellationToken ct = default);
}
