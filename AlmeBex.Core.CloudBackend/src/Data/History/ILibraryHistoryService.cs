namespace AlmeBex.Core.CloudBackend.Data.History;

/// <summary>
/// The library's last seven days, and putting them back.
/// </summary>
public interface ILibraryHistoryService
{
    /// <summary>Newest first, for one book or the whole family. Empty is a normal result.</summary>
    Task<IReadOnlyList<LibraryChange>> GetHistoryAsync(Guid? bookId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Which outcome putting the library back to <paramref name="at"/> would have,
    /// without taking it -- one per book, each naming what it would restore to.
    /// </summary>
    Task<IReadOnlyList<LibraryRestoreLine>> PlanRestoreAsync(DateTimeOffset at,
        Guid? bookId = null, CancellationToken ct = default);

    /// <summary>
    /// Puts each book back to <paramref name="at"/>. A live book that is missing or has changed
    /// since is left alone and named in the result, never reported as restored.
    /// </summary>
    Task<IReadOnlyList<LibraryRestoreLine>> RestoreAsync(DateTimeOffset at,
        Guid? bookId = null, CancellationToken ct = default);
}
