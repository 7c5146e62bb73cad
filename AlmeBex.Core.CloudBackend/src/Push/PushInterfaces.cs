using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Push;

/// <summary>Registers this device for push notifications for the signed-in user.</summary>
public interface IPushRegistrationService
{
    bool IsConfigured { get; }
    DevicePlatform CurrentPlatform { get; }
}

/// <summary>The platform's push SDK, as the registration service drives it.</summary>
public interface IPushNativeBridge
{
    void Initialize();
    void SetConsentRequired(bool required);
}
