// Stands in for Uno.Extensions.Navigation's region navigator, over a plain Frame.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Uno.Extensions.Navigation;

public sealed class FrameNavigator(Frame frame) : INavigator
{
    private const string RootQualifier = "_RootNavigator/";

    /// <summary>The result each page went back with, until its caller takes it.</summary>
    private static readonly ConditionalWeakTable<object, object> Results = new();

    public Task<bool> NavigateRouteAsync(object sender, string route, object? data = null)
    {
        var target = frame;
        if (route.StartsWith(RootQualifier, StringComparison.Ordinal))
        {
            target = frame.XamlRoot?.Content as Frame ?? frame;
            route = route[RootQualifier.Length..];
        }
        if (route == "-")
        {
            if (!target.CanGoBack)
                return Task.FromResult(false);
            target.GoBack();
            return Task.FromResult(true);
        }
        return Task.FromResult(PageFor(route) is { } page && target.Navigate(page, data));
    }

    public async Task<NavigationResultResponse<TResult>> NavigateDataForResultAsync<TData, TResult>(object sender, TData data)
        where TResult : struct
    {
        if (!await NavigateRouteAsync(sender, typeof(TData).Name, data))
            return new();
        var opened = frame.Content;
        var left = new TaskCompletionSource();
        void OnNavigated(object s, NavigationEventArgs e)
        {
            if (frame.Content == opened)
                return;
            frame.Navigated -= OnNavigated;
            left.TrySetResult();
        }
        frame.Navigated += OnNavigated;
        await left.Task;
        return new() { Result = Results.TryGetValue(opened!, out var back) && back is TResult result ? result : null };
    }

    public Task<bool> NavigateBackWithResultAsync(object sender, object? data = null)
    {
        if (data is not null && frame.Content is { } page)
            Results.AddOrUpdate(page, data);
        return NavigateRouteAsync(sender, "-");
    }

    /// <summary>The page type named <paramref name="route"/> or <paramref name="route"/>Page in the app's assembly (the entry assembly unless given).</summary>
    public static Type? PageFor(string route, Assembly? app = null)
    {
        // Routes resolve by page type name alone, with no route map consulted; Uno.Extensions
        // looks routes up in its registered route and view maps.
        var pages = (app ?? Assembly.GetEntryAssembly())?.GetTypes().Where(t => typeof(Page).IsAssignableFrom(t)).ToList() ?? [];
        return pages.FirstOrDefault(t => t.Name == route) ?? pages.FirstOrDefault(t => t.Name == route + "Page");
    }
}
