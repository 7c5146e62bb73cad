namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// True when a page carries any content. An emptily-saved page
/// (<c>segments:[]</c>) does not count.
/// </summary>
public static class PageContentExtensions
{
    /// <summary>
    /// False for a page that is absent or carries no segments/canvas.
    /// </summary>
    public static bool HasContent(this Page? page)
    {
        // A null Segments or Canvas counts as empty; one non-empty list is enough.
        return page?.Segments is { Count: > 0 } || page?.Canvas is { Count: > 0 };
    }
}
