namespace AlmeBex.Core.Telemetry;

/// <summary>Who an event comes from, as stamped on it: a test run, an internal user or device, or everyone else.</summary>
public sealed record TelemetryAudience(string Wire)
{
    public static readonly TelemetryAudience External = new("external");
    public static readonly TelemetryAudience Internal = new(TelemetryAudienceAccessor.InternalDimensionName);
    public static readonly TelemetryAudience TestRun = new(TelemetryAudienceAccessor.TestRunDimensionName);
}

public sealed partial class TelemetryAudienceAccessor
{
    /// <summary>The audience now; a test run outranks internal.</summary>
    public TelemetryAudience Current =>
        IsTestRun ? TelemetryAudience.TestRun : IsInternal ? TelemetryAudience.Internal : TelemetryAudience.External;
}
