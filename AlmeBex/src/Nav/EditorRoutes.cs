using AlmeBex.ViewModels;

namespace AlmeBex.Nav;

/// <summary>The cover chooser: the book's pages, the one shown first, and what to do with the pick.</summary>
public sealed record PageChoose(
    IReadOnlyList<CloudBookEditorViewModel.EditorPageItem> Pages,
    string? BookId,
    Func<CloudBookEditorViewModel.EditorPageItem, Task> OnChosen,
    Guid? FeaturedPageId,
    Guid? InitialPageId);

/// <summary>What the page scanner is asked to do: read every shot, and find the page's corners itself.</summary>
public sealed class PageScan
{
    public bool IsBatchOcr { get; set; }
    public bool IsSmartQuadrilateral { get; set; }
}
