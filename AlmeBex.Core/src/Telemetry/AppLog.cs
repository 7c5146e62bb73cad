using System.Diagnostics;
using System.Text.Json;

namespace AlmeBex.Core.Telemetry;

/// <summary>Log categories.</summary>
public static class Log
{
    public const string Lifecycle = "lifecycle";
}

/// <summary>Structured log lines: a category, a message and a small property bag.</summary>
public static class AppLog
{
    public static void Info(string category, string message, object? properties = null) =>
        Write("info", category, message, properties);

    public static void Warning(string category, string message, object? properties = null) =>
        Write("warning", category, message, properties);

    /// <summary>An info line under <paramref name="category"/>.</summary>
    public static void Write(string category, string message) => Info(category, message);

    private static void Write(string level, string category, string message, object? properties) =>
        Trace.WriteLine($"{level} [{category}] {message} {(properties is null ? "" : JsonSerializer.Serialize(properties))}");
}
