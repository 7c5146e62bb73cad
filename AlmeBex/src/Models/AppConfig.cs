using AlmeBex.Core.CloudBackend.Configuration;

namespace AlmeBex.Models;

/// <summary>
/// Both properties are init-only, so they are set once when the config is bound. A missing
/// Environment falls back to Production.
/// </summary>
public record AppConfig
{
    /// <summary>The runtime environment, selecting which Cloud Backend project to connect to:
    /// <c>Production</c>, <c>Testing</c>, or <c>Development</c>. Defaults to
    /// <c>Production</c>.</summary>
    public string Environment { get; init; } = "Production";

    /// <summary>Cloud Backend connection settings, bound from the <c>CloudBackend</c> config section.
    /// The settings blocks are selected by <see cref="Environment"/>.</summary>
    public CloudBackendOptions CloudBackend { get; init; } = new();
}
