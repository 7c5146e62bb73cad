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
        var grantedReaders = await grants.GetGrantedReadersAsync(ct);
        // Trim drops the joining space when one name part is empty ("Ana" + "" gives "Ana"); with
        // both empty the name is "".
        return grantedReaders
            .Select(g => new ReaderChoice(
                g.Reader.Id,
                $"{g.Reader.FirstName} {g.Reader.LastName}".Trim()))
            .ToList();
    }
}
