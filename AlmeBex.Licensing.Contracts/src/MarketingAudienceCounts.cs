/*
 * Holds audience sizes for JSON transfer, each under a fixed snake-case key, as an init-only
 * record with no logic.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>Derived audience counts.</summary>
public sealed record MarketingAudienceCounts
{
    /// <summary>
    /// Serialized as "all" even though the property is named AllCount.
    /// </summary>
    [JsonPropertyName("all")]
    public int AllCount { get; init; }

    [JsonPropertyName("active")]
    public int Active { get; init; }

    [JsonPropertyName("trialing")]
    public int Trialing { get; init; }

    [JsonPropertyName("lapsed")]
    public int Lapsed { get; init; }

    [JsonPropertyName("no_license")]
    public int NoLicense { get; init; }
}
