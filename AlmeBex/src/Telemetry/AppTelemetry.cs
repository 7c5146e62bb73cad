using System.Diagnostics;
using System.Globalization;
using Velbelor.Telemetry;

namespace AlmeBex.Telemetry;

/// <summary>Trace lines and timed spans, sent to the app's telemetry as events.</summary>
public sealed class AppTelemetry(IVelbelorTelemetry telemetry)
{
    public void Trace(string message) =>
        telemetry.TrackEvent(TelemetryEvents.Trace, new Dictionary<string, string> { ["message"] = message });

    /// <summary>Runs <paramref name="body"/> and reports it as the event <paramref name="name"/> with its duration and result.</summary>
    public async Task<T> RunWithSpanAsync<T>(string name, Func<Task<T>> body)
    {
        var started = Stopwatch.GetTimestamp();
        var result = TelemetryResult.Failure;
        try
        {
            var value = await body();
            result = TelemetryResult.Success;
            return value;
        }
        finally
        {
            telemetry.TrackEvent(name, new Dictionary<string, string>
            {
                ["duration_ms"] = ((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
                ["result"] = result.ToString(),
            });
        }
    }

    public Task RunWithSpanAsync(string name, Func<Task> body) =>
        RunWithSpanAsync(name, async () => { await body(); return true; });
}
