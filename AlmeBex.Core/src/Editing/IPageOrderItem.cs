namespace AlmeBex.Core.Editing;

/// <summary>A page in a spine editor's list, as the renumbering rules see it.</summary>
public interface IPageOrderItem
{
    /// <summary>The stored page number.</summary>
    int Index { get; set; }

    /// <summary>The page's place in the list as shown.</summary>
    int Position { get; }

    bool IsOverview { get; }
}
