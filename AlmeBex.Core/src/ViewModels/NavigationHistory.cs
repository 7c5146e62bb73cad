namespace AlmeBex.Core.ViewModels;

/// <summary>The page on screen, to tell a page shown again (a back step or a refresh) from a new visit.</summary>
public static class NavigationHistory
{
    private static readonly object Gate = new();
    private static string? _current;

    /// <summary>True when the page is already the one on screen; else records it as the current page.</summary>
    public static bool TryGo<TPage>(string name)
    {
        var key = $"{typeof(TPage).FullName}|{name}";
        lock (Gate)
        {
            if (_current == key) return true;
            _current = key;
            return false;
        }
    }
}
