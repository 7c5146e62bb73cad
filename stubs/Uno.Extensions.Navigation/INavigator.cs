// Stands in for Uno.Extensions.Navigation's navigator interface and its result type.
namespace Uno.Extensions.Navigation;

public interface INavigator
{
    /// <summary>Opens the page for <paramref name="route"/>; "-" goes back, a "_RootNavigator/" prefix uses the window's frame.</summary>
    Task<bool> NavigateRouteAsync(object sender, string route, object? data = null);

    /// <summary>Opens the page named after <typeparamref name="TData"/> and completes once that page is left, with the result it went back with.</summary>
    Task<NavigationResultResponse<TResult>> NavigateDataForResultAsync<TData, TResult>(object sender, TData data)
        where TResult : struct;

    /// <summary>Goes back from the current page, handing <paramref name="data"/> to the caller waiting for its result (none without data).</summary>
    Task<bool> NavigateBackWithResultAsync(object sender, object? data = null);
}

public sealed class NavigationResultResponse<TResult>
    where TResult : struct
{
    /// <summary>Null when the page closed without a result.</summary>
    public TResult? Result { get; init; }
}
