/*
 * Reports whether Supabase-to-Oracle search replication is configured and healthy, with daily and
 * query row counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// Supabase to Oracle search replication status for admin monitoring.
/// </summary>
public sealed record SearchEngineSyncStatus
{
    [JsonPropertyName("configured")]
    public bool Configured { get; init; }

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("daily_rows")]
    public int DailyRows { get; init; }

    [JsonPropertyName("query_rows")]
    public int QueryRows { get; init; }

    /// <summary>
    /// Starts empty, so a payload without an error key reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; init; } = "";
}
