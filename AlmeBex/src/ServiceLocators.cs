using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

namespace AlmeBex;

/// <summary>The app's container, for code that is not built by it.</summary>
public static class ServiceLocator
{
    public static T GetRequiredService<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public static T? GetService<T>() => App.Services.GetService<T>();
}

public static class ServiceContainer
{
    public static IServiceProvider Instance => App.Services;
}

public static class DependencyInjection
{
    public static IServiceProvider CurrentApp => App.Services;
}

/// <summary>The app's one window.</summary>
public static class MainWindow
{
    public static Window? Instance { get; internal set; }
}
