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
        withProperties.Properties["session_id"] = $"{_ids.SessionId}";
        withProperties.Properties["install_id"] = $"{_ids.InstallId}";
    }
}
