using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// What one book is for — the assignments set for readers.
/// </summary>
public interface IAssignmentRepository
{
    /// <summary>
    /// Cancelled assignments are left out unless includeCancelled is true.
    /// </summary>
    Task<IReadOnlyList<Assignment>> ListForReaderAsync(Guid readerId,
        bool includeCancelled = false, CancellationToken ct = default);

    /// <summary>The whole family's assignments.</summary>
    Task<IReadOnlyList<Assignment>> ListForFamilyAsync(
        bool includeCancelled = false, CancellationToken ct = default);

    /// <summary>Assignments the caller set.</summary>
    Task<IReadOnlyList<Assignment>> ListSetByMeAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the new assignment's id, which CancelAsync, RestoreAsync and MarkDoneAsync take.
    /// </summary>
    Task<Guid> CreateAsync(NewAssignment request, CancellationToken ct = default);

    /// <summary>The single write for the assignment edit sheet: all editable fields in
    /// one write, or none.</summary>
    Task UpdateAsync(AssignmentEdit edit, CancellationToken ct = default);

    /// <summary>
    /// Cancels an assignment. <paramref name="reason"/> is the cancellation reason --
    /// null means "cancelled without saying why".
    /// </summary>
    Task CancelAsync(Guid id, string? reason = null, CancellationToken ct = default);

    /// <summary>
    /// Undoes CancelAsync. Cancelled rows only appear in listings with includeCancelled true, so
    /// restore targets come from those lists.
    /// </summary>
    Task RestoreAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// The reader toggles their own assignment done/unmarked.
    /// </summary>
    Task MarkDoneAsync(Guid id, bool done = true, CancellationToken ct = default);

    event EventHandler<RepositoryChangedEventArgs<Assignment>>? Changed;
}
