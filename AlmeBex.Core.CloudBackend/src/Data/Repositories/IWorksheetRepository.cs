using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Worksheet sessions, their page images and the tutor conversation.</summary>
public interface IWorksheetRepository
{
    event EventHandler<RepositoryChangedEventArgs<WorksheetSession>>? SessionChanged;

    Task<WorksheetSession> CreateSessionAsync(IReadOnlyList<WorksheetPageImage> pages, string? ocrText = null,
        string? title = null, CancellationToken ct = default);

    Task<WorksheetSession> CreateSessionFromImageAsync(string localImagePath, string? ocrText = null,
        string? title = null, CancellationToken ct = default);

    Task AddPagesAsync(Guid sessionId, IReadOnlyList<WorksheetPageImage> pages, CancellationToken ct = default);

    Task<WorksheetSession?> GetSessionByIdAsync(Guid sessionId, CancellationToken ct = default);

    Task<IReadOnlyList<WorksheetSession>> GetAllSessionsAsync(CancellationToken ct = default);

    Task<WorksheetSession> UpdateSessionAsync(Guid sessionId, string? title = null, string? ocrText = null,
        string? status = null, CancellationToken ct = default);

    Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default);

    Task<IReadOnlyList<WorksheetSession>> SearchAsync(string? sessionTextQuery, string? messageContentQuery,
        CancellationToken ct = default);

    Task<IReadOnlyList<WorksheetMessage>> GetMessagesAsync(Guid sessionId, CancellationToken ct = default);

    Task<WorksheetMessage> AddMessageAsync(Guid sessionId, WorksheetRole role, string content,
        CancellationToken ct = default);
}
