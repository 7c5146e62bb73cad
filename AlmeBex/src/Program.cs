/*
 * Runs the app on Uno's X11 host, first argument taken as the launch link.
 */
using Uno.UI.Hosting;

namespace AlmeBex;

public static class Program
{
    public static void Main(string[] args)
    {
        App.LaunchLink = args.FirstOrDefault();
        UnoPlatformHostBuilder.Create()
            .App(() => new App())
            .UseX11()
            .Build()
            .Run();
    }
}
