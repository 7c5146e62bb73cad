namespace AlmeBex.Core.Telemetry;

/// <summary>One telemetry session per install and calendar day.</summary>
public sealed class TelemetrySessionKeys
{
    /// <summary>The day's session key for <paramref name="userId"/>; null without an id.</summary>
    public string? Acquire(DateOnly day, string? userId) =>
        userId is null ? null : $"{userId}:{day:yyyy-MM-dd}";
}
