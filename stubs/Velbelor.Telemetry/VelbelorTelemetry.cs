// Stands in for Velbelor.Telemetry's implementations: one that logs each event, one that drops them.
using Microsoft.Extensions.Logging;

namespace Velbelor.Telemetry;

public sealed class VelbelorTelemetry(ILogger<VelbelorTelemetry> logger) : ITelemetrySession
{
    public int DroppedCount => 0;

    public void TrackEvent(string name, IDictionary<string, string>? properties = null)
        => logger.LogInformation("Telemetry event {Event} {Properties}", name, properties);

    public void TrackException(Exception exception, IDictionary<string, string>? properties = null)
        => logger.LogError(exception, "Telemetry exception {Properties}", properties);

    public void Flush()
    {
    }
}

public sealed class NullVelbelorTelemetry : IVelbelorTelemetry
{
    public static NullVelbelorTelemetry Instance { get; } = new();

    public int DroppedCount => 0;

    public void TrackEvent(string name, IDictionary<string, string>? properties = null)
    {
    }

    public void TrackException(Exception exception, IDictionary<string, string>? properties = null)
    {
    }

    public void Flush()
    {
    }
}
