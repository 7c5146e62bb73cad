using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;

namespace AlmeBex.ViewModels;

/// <summary>
/// Readers the signer holds at least one readable grant for, identified directly
/// by reader id — no family intermediaries.
/// </summary>
internal static class GrantedReaders
{
    /// <summary>
    /// Maps each granted reader to a reader choice; the display name is the
    /// reader's name.
    /// </summary>
    public static async Task<IReadOnlyList<ReaderChoice>> LoadAsync(
        IReaderAccessGrantRepository grants, CancellationToken ct,
        ILogger? logger = null)
    {
        var grantedReaders = await grants.ListMyGrantedReadersAsync(ct);
        return grantedReaders
            .Select(g => new ReaderChoice(
                g.ReaderId,
                g.DisplayName,
                IsGranted: true,
                IsReader: true,
                g.Caption))
            .ToList();
    }
}
