/*
 * Adds an audience property to Application Insights telemetry, taken from the accessor's current
 * value at the moment each event is initialized.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using AlmeBex.Core.Telemetry;

namespace AlmeBex.Telemetry;

/// <summary>
/// Stamps the audience on every AlmeBex Application Insights event.
/// </summary>
public sealed class TelemetryAudienceInitializer(TelemetryAudienceAccessor audience) : ITelemetryInitializer
{
    private readonly TelemetryAudienceAccessor _audience = audience;

    public void Initialize(ITelemetry telemetry)
    {
        // Telemetry items that do not support properties pass through unchanged.
        if (telemetry is ISupportProperties withProperties)
            withProperties.Properties["audience"] = _audience.Current.Wire;
    }
}
