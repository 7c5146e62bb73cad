using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-reader grade overrides for books. Each row pins one (book_id,
/// reader_id) to a grade level — the bucketing that drives the
/// /students/{id}/grades/{grade} endpoint and the AI quiz's prior-
/// sentence pool.
/// </summary>
public interface IBookReadingGradeRepository
{
    /// <summary>All overrides for <paramref name="readerId"/>, keyed by book_id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyDictionary<Guid, BookReadingGrade>> GetForReaderAsync(Guid readerId,
        CancellationToken ct = default);

    /// <summary>
    /// One specific override. Returns null when no override is set —
    /// callers fall back to <c>Book.ReadingLevel</c> in that case. The
    /// (book_id, reader_id) PK means a non-null result is at most one
    /// row.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<BookReadingGrade> GetAsync(Guid bookId, Guid readerId,
        CancellationToken ct = default);

    /// <summary>
    /// Writes the override for the grade's (book_id, reader_id) pair. That pair is the key, so a
    /// second upsert replaces the existing grade rather than adding a row.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpsertAsync(BookReadingGrade grade, CancellationToken ct = default);

    /// <summary>
    /// Removes the override, so GetAsync returns null and callers fall back to Book.ReadingLevel
    /// again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid bookId, Guid readerId,
        CancellationToken ct = default);
}
