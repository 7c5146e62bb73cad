namespace AlmeBex.Core.Editing;

/// <summary>
/// Renumbering rules a spine editor applies after changing the order of its
/// page list. Generic so consumers keep their concrete item types: both rules
/// rely on a list's ordering and an Index field.
/// </summary>
public static class PageRenumbering
{
    /// <summary>
    /// Closes the gap right after a one-index removal: only the pages that
    /// shifted up by one (strictly above the removed slot) renumber, and the
    /// pages below it are untouched. An empty page list is a valid save state.
    /// Deliberately not the whole-list renumber: reordering a live workbench
    /// grid must not rewrite an imported overview slide, whose capture
    /// identity is its Index.
    /// </summary>
    public static void CloseGapAfterDelete<T>(IReadOnlyList<T> remainingPages,
        int removedPosition) where T : IPageOrderItem
    {
        // The Index read is that of the remaining page now at removedPosition. If no page holds
        // that position, no index changes.
        var removedIndex = remainingPages
            .FirstOrDefault(page => page.Position == removedPosition)?.Index;
        if (removedIndex is null) return;

        foreach (var page in remainingPages)
        {
            // Example: indices 0,1,3,4 with the found Index 3 become 0,1,2,3. Pages below it
            // keep their numbers.
            if (page.Index >= removedIndex) page.Index = page.Index - 1;
        }
    }

    /// <summary>
    /// Closes every gap in one pass over pages the caller has just reordered:
    /// pass-leaf pages close in order, and overview pages keep theirs (mapped
    /// into the gaps between their neighbours).
    /// </summary>
    public static void RenumberSequentially<T>(IReadOnlyList<T> pages) where T : IPageOrderItem
    {
        // Where keeps list order, so both groups follow the caller's new ordering.
        var passPages = pages.Where(page => !page.IsOverview).ToArray();
        var overviewPages = pages.Where(page => page.IsOverview).ToArray();
        var indexByPage = new Dictionary<T, int>();

        for (var index = 0; index < passPages.Length; index++)
            indexByPage[passPages[index]] = index;

        if (passPages.Length == 0)
        {
            // No leaf page left: keep the overview pages' expressed order.
            for (var index = 0; index < overviewPages.Length; index++)
                indexByPage[overviewPages[index]] = index;
        }
        else
        {
            var targetIndexByOverviewPage = new Dictionary<T, int>();
            // The extra slot past the last pass page takes int.MaxValue as its position. A page
            // already claimed by an earlier slot keeps that claim.
            for (var slot = 0; slot <= passPages.Length; slot++)
            {
                var position = slot < passPages.Length
                    ? passPages[slot].Position : int.MaxValue;
                foreach (var page in overviewPages
                             .Where(page => page.Position < position)
                             .OrderBy(page => page.Position))
                {
                    if (targetIndexByOverviewPage.ContainsKey(page)) continue;
                    var below = slot == 0 ? 0 : indexByPage[passPages[slot - 1]] + 1;
                    var above = slot < passPages.Length ? indexByPage[passPages[slot]] : pages.Count;
                    // The target is clamped between one past the previous pass page and the next
                    // pass page's index. Example: pass indices 0,1,2, slot 2, Index 7 gives
                    // Min(Max(7,2),2) = 2.
                    targetIndexByOverviewPage[page] =
                        Math.Min(Math.Max(page.Index, below), above);
                }
            }

            var overview = overviewPages.Select(page => new
            {
                Page = page,
                TargetIndex = targetIndexByOverviewPage.GetValueOrDefault(page, page.Index)
            }).OrderBy(item => item.TargetIndex).ToArray();
            // Within equal targets the later item gets the later index, so the
            // successive bumps keep the freshly moved pages above the rest.
            for (var index = 0; index < overview.Length; index++)
                indexByPage[overview[index].Page] =
                    Math.Min(overview[index].TargetIndex, passPages.Length) + index;
            for (var index = 0; index < passPages.Length; index++)
                indexByPage[passPages[index]] =
                    index + overview.Count(item => item.TargetIndex <= index);
        }

        foreach (var page in pages)
        {
            // Every page is either a pass page or an overview page, so every page has an entry.
            // Keys use T's equality.
            page.Index = indexByPage[page];
        }
    }
}
