using Windows.System;

namespace AlmeBex.Services;

/// <summary>Where the device's speech voices are installed.</summary>
public static class TtsVoiceAvailability
{
    /// <summary>Opens the system's speech settings; fails when the device has no such page.</summary>
    public static async Task OpenVoiceInstallSettingsAsync()
    {
        if (!Core.PlatformCapabilities.System.CanOpenVoiceInstallSettings)
            throw new PlatformNotSupportedException("This device has no voice settings to open.");
        await Launcher.LaunchUriAsync(new Uri("ms-settings:speech"));
    }
}
