using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Folds the already-fetched inbox rows so that repeated daily nudges show up
/// once per type: only the newest unread nudge of each type is kept.
/// </summary>
public static class NotificationDigest
{
    /// <summary>
    /// The type strings that are daily nudges — the only rows the digest
    /// folds.
    /// </summary>
    public static readonly IReadOnlySet<string> DailyNudgeTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "daily_activity",
        "daily_done"
    };

    /// <summary>Never returns a null list.</summary>
    public static IReadOnlyList<Notification> Digest(IReadOnlyList<Notification>? rows)
    {
        if (rows is null || rows.Count == 0)
        {
            return Array.Empty<Notification>();
        }

        // This collects the ids of the newest unread row per nudge type. The sort is stable, so
        // when CreatedAt ties, the earliest row in input order wins.
        var newestUnread = rows
            .Where(r => r.ReadAt is null && DailyNudgeTypes.Contains(r.Type))
            .GroupBy(r => r.Type)
            .Select(g => g.OrderByDescending(r => r.CreatedAt).Select(r => r.Id).First())
            .ToHashSet();

        // Input order is kept. For example, three unread daily_done rows plus one read one leave
        // two rows.
        return rows
            .Where(r => !DailyNudgeTypes.Contains(r.Type) || r.ReadAt is not null || newestUnread.Contains(r.Id))
            .ToList();
    }
}
