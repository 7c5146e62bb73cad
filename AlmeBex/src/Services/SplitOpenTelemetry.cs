using Microsoft.Extensions.DependencyInjection;
using Velbelor.Telemetry;

namespace AlmeBex.Services;

/// <summary>Reports exceptions from the app's background open paths: to the log and to the app's telemetry.</summary>
public static class SplitOpenTelemetry
{
    /// <summary>Logs <paramref name="exception"/> under <paramref name="tag"/> and sends it to the app's telemetry.</summary>
    public static void LogAppException(string tag, Exception exception)
    {
        Serilog.Log.Warning(exception, "{Tag} failed", tag);
        App.Services.GetService<IVelbelorTelemetry>()?.TrackException(exception,
            new Dictionary<string, string> { ["tag"] = tag });
    }
}
