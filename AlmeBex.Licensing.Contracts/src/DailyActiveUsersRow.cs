using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

// Per-day DAU + DAR for the trailing 180-day window. Day boundaries follow
// Postgres CURRENT_DATE (UTC) — admin sees the aggregate, no per-user locale
// projection needed.
public sealed record DailyActiveUsersRow
{
    /// <summary>
    /// DateOnly accepts only a "yyyy-MM-dd" string. A timestamp with a time part fails to
    /// deserialize.
    /// </summary>
    [JsonPropertyName("day")]            public required DateOnly Day { get; init; }
    [JsonPropertyName("active_users")]   public required int ActiveUsers { get; init; }
    [JsonPropertyName("active_readers")] public required int ActiveReaders { get; init; }
}
