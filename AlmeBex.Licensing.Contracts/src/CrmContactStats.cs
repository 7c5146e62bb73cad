using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>Aggregated reading + library stats for one profile (displayed on contact detail).</summary>
public sealed record CrmContactStats
{
    /// <summary>
    /// A payload missing either count fails deserialization rather than showing zero.
    /// </summary>
    [JsonPropertyName("reading_sessions")] public required int ReadingSessions { get; init; }
    [JsonPropertyName("books")]            public required int Books { get; init; }
}
