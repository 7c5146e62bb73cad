using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Core.Diagnostics;

/// <summary>Records failures the app recovers from, so they show in the logs without surfacing to the user.</summary>
public static class NonFatalLog
{
    /// <summary>Where reports go; the app sets its logger at start.</summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void Report(Exception exception, string context) =>
        Logger.LogWarning(exception, "Non-fatal: {Context}", context);
}
