// Stands in for Uno.Extensions' DependencyObjectExtensions.GetService, resolving from the app's Ioc.Default.
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.UI.Xaml;

namespace Uno.Extensions.DependencyInjection;

public static class DependencyObjectExtensions
{
    public static T? GetService<T>(this DependencyObject element)
        where T : class
        => Ioc.Default.GetService<T>();
}
