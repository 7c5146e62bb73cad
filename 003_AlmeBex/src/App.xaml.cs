using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex;

public partial class App : Application
{
    public App()
    {
        this.InitializeComponent();
    }

    public Window? MainWindow { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var rootFrame = new Frame();
        // Placeholder until the sign-in page and shell are wired in.
        rootFrame.Content = new TextBlock
        {
            Text = "AlmeBex",
            FontSize = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        MainWindow = new Window { Title = "AlmeBex", Content = rootFrame };
        MainWindow.Activate();
    }
}
