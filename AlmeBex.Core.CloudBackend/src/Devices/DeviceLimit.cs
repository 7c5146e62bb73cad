using System.Text.Json;
using System.Text.Json.Serialization;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.Cloud.Devices;

/// <summary>The family's device cap as the device list sees it: the sign-out RPC and its quota payload.</summary>
public static class DeviceLimit
{
    public const string DeviceSignOutRpcName = "device_sign_out";

    public const string DevicesOverCapMessage =
        "Your family is over its device limit while the plan change is pending, so this device can't be removed yet.";

    /// <summary>False when the RPC answered nothing readable.</summary>
    public static bool TryGetQuotaPayload(string? json, out DeviceQuotaPayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try { payload = JsonSerializer.Deserialize<DeviceQuotaPayload>(json); }
        catch (JsonException) { return false; }
        return payload is not null;
    }

    public static bool IsPlanChangeBlocked(DeviceQuotaPayload? payload) => payload?.PlanChangeBlocked == true;

    /// <summary>"iOS · 2.4.1 · last seen 3 Mar 2025"; parts that are missing are left out.</summary>
    public static string FormatDetail(DeviceRow device) => string.Join(" · ", new[]
    {
        device.Platform,
        device.AppVersion,
        device.LastSeen is { } seen ? $"last seen {seen.ToLocalTime():d MMM yyyy}" : null,
    }.Where(part => !string.IsNullOrWhiteSpace(part)));
}

/// <summary>What device_sign_out answers.</summary>
public sealed record DeviceQuotaPayload
{
    [JsonPropertyName("code")] public string? Code { get; init; }
    [JsonPropertyName("removed")] public int Removed { get; init; }
    [JsonPropertyName("devices_in_use")] public int DevicesInUse { get; init; }
    [JsonPropertyName("plan_change_blocked")] public bool? PlanChangeBlocked { get; init; }
}

public static class LicensingService
{
    /// <summary>The code the licence server gives a sign-out refused because a subscription is over its device cap.</summary>
    public const string DevicesOverCapCode = "subscription_devices_over_cap";

    public static bool IsSubscriptionGatedDevicesOverCapCode(string? code) =>
        string.Equals(code, DevicesOverCapCode, StringComparison.Ordinal);
}
