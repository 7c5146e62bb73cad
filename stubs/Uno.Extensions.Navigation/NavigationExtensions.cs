// Stands in for Uno.Extensions.Navigation's `this.Navigator()` lookup.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Uno.Extensions.Navigation;

public static class NavigationExtensions
{
    /// <summary>A navigator over the frame that hosts <paramref name="element"/>'s page; null outside any frame.</summary>
    public static INavigator? Navigator(this FrameworkElement element)
    {
        for (DependencyObject? node = element; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is Page { Frame: { } pageFrame })
                return new FrameNavigator(pageFrame);
            if (node is Frame frame)
                return new FrameNavigator(frame);
        }
        return null;
    }
}
