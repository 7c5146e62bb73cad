using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Services;

/// <summary>Loggers from the app's logging set-up, for code not built by the container.</summary>
internal static class SerilogLoggerFactory
{
    private static ILoggerFactory? Factory => App.Host?.Services.GetService<ILoggerFactory>();

    public static ILogger<T> CreateLogger<T>() =>
        Factory?.CreateLogger<T>() ?? NullLogger<T>.Instance;

    public static ILogger CreateLogger(Type category) =>
        Factory?.CreateLogger(category) ?? NullLogger.Instance;
}
