namespace AlmeBex.Services;

/// <summary>What the platform lets the app open of its own settings.</summary>
public interface IAppSettingsLauncher
{
    bool CanOpenAppSettings { get; }
    bool CanOpenVoiceInstallSettings { get; }
}
