using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Services;

/// <summary>Walks the visual tree one level at a time.</summary>
internal static class VisualTreeChildren
{
    /// <summary>The element's direct visual children, in the order the tree holds them.</summary>
    public static IEnumerable<DependencyObject> YieldChildren(this DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            yield return VisualTreeHelper.GetChild(parent, i);
    }
}
