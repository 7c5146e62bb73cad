/*
 * Wraps one device record as a list row, giving it a display name and formatted detail text.
 */
using AlmeBex.Core.Cloud.Devices;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.ViewModels;

/// <summary>List row for Manage devices.</summary>
public sealed class DeviceListItem
{
    private readonly DeviceRow _device;

    public DeviceListItem(DeviceRow device) => _device = device;

    public DeviceRow Device => _device;

    /// <summary>
    /// A null DisplayName falls back to the platform, so a platform of Android reads "Android
    /// device".
    /// </summary>
    public string DisplayName => _device.DisplayName ?? $"{_device.Platform} device";

    public string Detail => DeviceLimit.FormatDetail(_device);
}
