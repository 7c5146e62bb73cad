using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views;

internal static class PageNavigation
{
    /// <summary>Back to the welcome (sign-in) screen, in the page's own frame.</summary>
    public static Task GoToWelcome(this Page page)
    {
        page.Frame?.Navigate(typeof(SignInPage));
        return Task.CompletedTask;
    }

    public static void GoToJoinFamily(this Page page) => page.Frame?.Navigate(typeof(JoinFamilyPage));

    /// <summary>Opens a support or legal web page; <paramref name="source"/> names the page that asked.</summary>
    public static async Task GoToSupport(this Page page, Uri link, string source) =>
        await Windows.System.Launcher.LaunchUriAsync(link);
}

/// <summary>Navigation from a page by route: ".." goes back to the page before it, any other route opens that page in the same frame.</summary>
internal readonly record struct PageShell(Page Page)
{
    public bool TryNavigateTo(string route)
    {
        if (Page.Frame is not { } frame) return false;
        if (route != "..") return Uno.Extensions.Navigation.FrameNavigator.PageFor(route) is { } target && frame.Navigate(target);
        if (!frame.CanGoBack) return false;
        frame.GoBack();
        return true;
    }
}
