/*
 * Reports whether push registration is configured and which mobile platform is running, and sets
 * up the native push bridge. Configuration depends only on a non-blank app id, and the bridge is
 * optional, so native setup happens only when both are present.
 */
using Microsoft.Extensions.Logging;

using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Push;

/// <summary>
/// OneSignal-backed push registration: registers the signed-in user with OneSignal
/// through an <see cref="IPushNativeBridge"/>.
/// </summary>
public sealed partial class OneSignalPushRegistrationService : IPushRegistrationService
{
    private readonly OneSignalSettings _settings;
    private readonly ILogger<OneSignalPushRegistrationService> _logger;
    private readonly IPushNativeBridge? _nativeBridge;
    private bool _initialized;
    private Guid? _registeredUser;

    public OneSignalPushRegistrationService(
        OneSignalSettings settings,
        ILogger<OneSignalPushRegistrationService> logger,
        IPushNativeBridge? nativeBridge = null)
    {
        _settings = settings;
        _logger = logger;
        _nativeBridge = nativeBridge;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.AppId);

    /// <summary>
    /// iOS is checked before Android; any other operating system maps to Unknown.
    /// </summary>
    public DevicePlatform CurrentPlatform => OperatingSystem.IsIOS()
        ? DevicePlatform.Ios
        : OperatingSystem.IsAndroid()
            ? DevicePlatform.Android
            : DevicePlatform.Unknown;

    private void EnsureNativeInitialized()
    {
        // A blank app id or no injected bridge makes this a silent no-op, so callers need not
        // check first.
        if (!IsConfigured || _nativeBridge is null)
        {
            return;
        }

        _nativeBridge.Initialize();
        _nativeBridge.SetConsentRequired(_settings.EeaConsentRequired);
    }
}
