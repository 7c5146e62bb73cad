/*
 * Immutable record that System.Text.Json fills from snake_case JSON fields describing one device
 * row, with two computed properties for display text.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record DeviceRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("device_instance_id")]
    public string DeviceInstanceId { get; init; }

    [JsonPropertyName("user_display_name")]
    public string UserDisplayName { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("registered_at")]
    public DateTimeOffset? RegisteredAt { get; init; }

    [JsonPropertyName("last_seen")]
    public DateTimeOffset? LastSeen { get; init; }

    /// <summary>
    /// Uses Name unless it is null, empty or whitespace; otherwise joins UserDisplayName and
    /// Platform, so "Ann" and "iOS" give "Ann — iOS".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? $"{UserDisplayName} — {Platform}"
        : Name;

    /// <summary>
    /// A null AppVersion shows as a dash, but an empty string passes through unchanged.
    /// </summary>
    public string VersionDisplay => AppVersion ?? "—";
}
