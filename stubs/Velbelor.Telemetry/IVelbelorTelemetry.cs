// Stands in for Velbelor.Telemetry's telemetry interface and its small companion types.
namespace Velbelor.Telemetry;

public interface IVelbelorTelemetry
{
    void TrackEvent(string name, IDictionary<string, string>? properties = null);

    /// <summary>Lets callers pass a target-typed <c>new() { [..] = .. }</c>.</summary>
    void TrackEvent(string name, Dictionary<string, string> properties)
        => TrackEvent(name, (IDictionary<string, string>)properties);

    void TrackException(Exception exception, IDictionary<string, string>? properties = null);

    void Flush();

    int DroppedCount { get; }
}

/// <summary>Telemetry scoped to the running app session.</summary>
public interface ITelemetrySession : IVelbelorTelemetry;

public enum TelemetrySeverity
{
    Info,
}

public sealed record TelemetryContext(IReadOnlyDictionary<string, string?> Properties);
