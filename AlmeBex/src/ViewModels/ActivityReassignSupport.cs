using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// Shared helper for the activity reassignment popups. Builds
/// the dropdown options list.
/// </summary>
internal static class ActivityReassignSupport
{
    /// <summary>
    /// Loads users and converts them into <see cref="ReaderOption"/>
    /// rows, with the headline reader at the top.
    /// </summary>
    public static async Task<IReadOnlyList<ReaderOption>> BuildOptionsAsync(
        IUserRepository users)
    {
        var all = await users.GetAllAsync();
        // The user whose id is Guid.Empty goes first. If there is none, the list holds only the
        // other users.
        var headline = all.FirstOrDefault(u => u.Id == Guid.Empty);
        var children = all.Where(u => u.Id != Guid.Empty).Select(u => u.Id);

        var rows = new List<ReaderOption>();
        if (headline is not null)
        {
            rows.Add(new ReaderOption(headline.Id, headline.DisplayName ?? headline.Username, headline.Role.ToString()));
        }

        // The other users keep the order GetAllAsync returned.
        foreach (var child in children)
        {
            // First always finds a match because each id here was taken from the same list.
            var fullUser = all.First(u => u.Id != Guid.Empty && u.Id == child);
            rows.Add(new ReaderOption(child, fullUser.DisplayName ?? fullUser.Username, fullUser.Role.ToString()));
        }

        return rows;
    }
}
