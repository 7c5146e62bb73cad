using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml;

namespace AlmeBex;

/// <summary>The application as pages reach it through <c>Application.Current</c>.</summary>
public abstract class AppBase : Application
{
    public IServiceProvider Services => App.Services;

    public IHost Host => App.Host!;
}
