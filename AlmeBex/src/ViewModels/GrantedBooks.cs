using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// Books the signed-in reader has been granted access to, gathered from every
/// readable grant (the reader's own plus family grants).
/// </summary>
internal static class GrantedBooks
{
    /// <summary>
    /// The books readable through any of the signed-in reader's grants.
    /// </summary>
    public static async Task<IReadOnlyList<Book>> LoadAllAsync(
        IBookRepository books, CancellationToken ct, ILogger? logger = null)
    {
        // No filtering or de-duplication here: the repository decides which grants count. The
        // logger is accepted but not used.
        return await books.GetForGrantedReadersAsync(ct);
    }

    /// <summary>
    /// Legacy entry point — kept for existing callers; yields the same books as
    /// <see cref="LoadAllAsync"/>.
    /// </summary>
    public static async Task<IReadOnlyList<Book>> LoadAsync(
        IBookRepository books, CancellationToken ct, ILogger? logger = null)
    {
        // Delegates so both entry points always return the same books.
        var loaded = await LoadAllAsync(books, ct, logger);
        return loaded;
    }
}
