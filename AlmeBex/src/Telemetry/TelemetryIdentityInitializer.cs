using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using AlmeBex.Core.Telemetry;

namespace AlmeBex.Telemetry;

/// <summary>
/// Adds family_id and user_id to every event, including auto-collected
/// request/dependency telemetry. The ids go only into the custom properties,
/// never set as AuthenticatedUserId.
/// </summary>
public sealed class TelemetryIdentityInitializer : ITelemetryInitializer
{
    private const string FamilyIdKey = "family_id";
    private const string UserIdKey = "user_id";

    private readonly TelemetryIdentityAccessor _identity;

    public TelemetryIdentityInitializer(TelemetryIdentityAccessor identity) => _identity = identity;

    public void Initialize(ITelemetry telemetry)
    {
        // With no current identity nothing is added, so events sent before one exists carry no
        // ids. Telemetry without a property bag passes through untouched.
        if (_identity.Current is not { } id || telemetry is not ISupportProperties withProperties)
            return;

        // Indexer assignment overwrites any earlier value for the key instead of throwing on a
        // duplicate.
        withProperties.Properties[FamilyIdKey] = $"{id.Family}";
        withProperties.Properties[UserIdKey] = $"{id.User}";
    }
}
