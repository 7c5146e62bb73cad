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
