using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Core.Help;
using AlmeBex.Markup;

namespace AlmeBex.Views;

/// <summary>Shows a packaged help page: the one named by the navigation parameter, else the help hub.</summary>
public sealed partial class HelpPage : Page
{
    public HelpPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var page = HelpTopics.ReadPage(e.Parameter as string ?? HelpTopics.Index);
        MarkdownText.SetMarkdown(Body, page ?? "Help for this screen isn't available yet.");
    }
}
