using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Word-list test results.</summary>
public interface IWordListTestRepository
{
    Task<Guid?> SaveAsync(Guid bookId, int itemsTotal, int itemsCorrect, double accuracyPct, int? durationMs,
        int? sectionIndex, Guid? sessionId, string? detailsJson, CancellationToken ct);

    Task<IReadOnlyList<WordListTest>> GetHistoryAsync(Guid? userId, Guid? bookId, CancellationToken ct);

    Task<WordListTest?> GetByIdAsync(Guid sessionId, CancellationToken ct);

    Task<bool> UpdateAsync(Guid testId, int itemsCorrect, double accuracyPct, string? detailsJson, CancellationToken ct);
}
