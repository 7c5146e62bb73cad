using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>The settings grid's read of the in-app trial knobs plus the per-channel
/// outcome buckets of the current window.</summary>
public sealed record InAppTrialSettingRow
{
    /// <summary>
    /// If the "enabled" key is missing from the payload, System.Text.Json leaves this false.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    /// If the "days" key is missing, this stays 0.
    /// </summary>
    [JsonPropertyName("days")]
    public int Days { get; init; }

    /// <summary>The last time anyone saved the grid; <c>null</c> when the config has never
    /// been written to.</summary>
    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>New trials granted across every channel in the window — the denominator
    /// the per-channel conversion splits are read against.</summary>
    [JsonPropertyName("granted")]
    public int Granted { get; init; }

    /// <summary>How many of those grants were refused as a repeat on the same device.</summary>
    [JsonPropertyName("repeat_device")]
    public int RepeatDevice { get; init; }

    /// <summary>Grants in the window that converted within it — <c>null</c> while the
    /// conversion signal is still unshipped, so the reader sees "no signal yet" rather
    /// than a misleading zero.</summary>
    [JsonPropertyName("converted")]
    public int? Converted { get; init; }

    /// <summary>Each channel's outcome split over the window — keys from
    /// <see cref="InAppTrialChannels.Ordered"/>.</summary>
    [JsonPropertyName("by_channel")]
    public Dictionary<string, InAppTrialChannelCount> ByChannel { get; init; } = [];
}

/// <summary>One channel's in-window outcome split.</summary>
public sealed record InAppTrialChannelCount
{
    [JsonPropertyName("granted")]
    public int Granted { get; init; }

    /// <summary>
    /// This is a plain int, so it cannot say "no signal yet". That state lives only in the
    /// row-level nullable Converted.
    /// </summary>
    [JsonPropertyName("converted")]
    public int Converted { get; init; }
}

/// <summary>Display form of one channel's outcome split. <see cref="Channel"/> is the
/// channel's display label; <see cref="ConversionPercent"/> is <c>null</c> when the
/// denominator isn't meaningful — nothing granted on this channel in the window, or
/// the dashboard-wide conversion signal isn't recorded yet.</summary>
public sealed record InAppTrialChannelLine(
    string Channel, int Granted, int Converted, double? ConversionPercent);

/// <summary>The in-app trial grid's fixed channel columns, in display order,
/// <c>unrecorded</c> catching rows that never stamped a channel.</summary>
public static class InAppTrialChannels
{
    /// <summary>
    /// These values are also the by_channel dictionary keys on the wire, so renaming one changes
    /// the JSON contract.
    /// </summary>
    public const string Web = "web";
    public const string Android = "android";
    public const string Windows = "windows";
    public const string MacOs = "macos";
    /// <summary>
    /// This catches rows that never stamped a channel, and Ordered keeps it last.
    /// </summary>
    public const string Unrecorded = "unrecorded";

    /// <summary>The channel keys in column order — the panel and the service iterate
    /// this rather than restating the five keys.</summary>
    public static readonly IReadOnlyList<string> Ordered =
        [Web, Android, Windows, MacOs, Unrecorded];
}
