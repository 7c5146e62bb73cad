using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using AlmeBex.Core.Telemetry;

namespace AlmeBex.Telemetry;

/// <summary>
/// Stamps session_id (this run) and install_id (this install) on every
/// AlmeBex Application Insights event and every tracked exception.
/// </summary>
public sealed class TelemetryInstallSessionInitializer(TelemetryInstallSession ids) : ITelemetryInitializer
{
    private readonly TelemetryInstallSession _ids = ids;

    public void Initialize(ITelemetry telemetry)
    {
        // Only telemetry with a property bag can carry the ids; other types pass through
        // unchanged.
        if (telemetry is not ISupportProperties withProperties)
            return;

        // Indexer assignment replaces any value already set under these keys rather than failing.
        _ids.Read(out var installId, out var sessionId);
        withProperties.Properties["session_id"] = $"{sessionId}";
        withProperties.Properties["install_id"] = $"{installId}";
    }
}
