using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Core.Oral;

/// <summary>
/// Result of pre-checking a learner's chosen speech language against the device's
/// offline speech-recognition model availability.
/// </summary>
/// <param name="LanguageUnavailable">
/// Whether the learner's chosen language is definitely unavailable on this device.
/// </param>
/// <param name="BlockMessageKey">
/// If <paramref name="LanguageUnavailable"/> is true, a localization key
/// naming why and what the learner can do about it.
/// Null otherwise.
/// </param>
public sealed record OnDevicePrecheckResult(bool LanguageUnavailable, string? BlockMessageKey)
{
    /// <summary>
    /// Whether pre-checking definitively blocks entering live conversation mode.
    /// </summary>
    public bool Blocks => LanguageUnavailable && BlockMessageKey is not null;

    /// <summary>
    /// Result when the chosen language is known to be available.
    /// </summary>
    public static readonly OnDevicePrecheckResult Proceed = new(false, null);
}

/// <summary>
/// Pre-checks whether a candidate speech language can be recognised on this handset
/// before we enter live conversation mode.
/// </summary>
public sealed class OnDeviceLanguagePrecheck
{
    /// <summary>
    /// Localization key used when a chosen language is definitely unavailable on this device.
    /// </summary>
    public const string UnavailableKey = "LiveSpeech_LanguageUnavailableBeforeTalk";

    /// <summary>
    /// Localization key used when the language is not on the device.
    /// </summary>
    public const string UnsupportedKey = "LiveSpeech_LanguageNotOnDevice";

    /// <summary>
    /// Our localization key for when a recognition pack is still downloading.
    /// </summary>
    public const string DownloadingKey = "LiveSpeech_SpeechPackDownloading";

    /// <summary>
    /// Our localization key for when the learner did not agree to download the speech pack.
    /// </summary>
    public const string NotConfirmedKey = "LiveSpeech_SpeechPackNotConfirmed";

    /// <summary>
    /// Our localization key used when the download of the speech pack failed.
    /// </summary>
    public const string DownloadFailedKey = "LiveSpeech_SpeechPackDownloadFailed";

    /// <summary>
    /// Default time a check gives the device's speech recognition engine.
    /// </summary>
    public static readonly TimeSpan DefaultCheckTimeout = TimeSpan.FromSeconds(3);

    private readonly IOnDeviceLanguageSupport _support;
    private readonly ISpeechPackPrompt _prompt;
    private readonly OnDeviceLanguageAvailability _languages;
    private readonly ILogger _logger;
    private readonly TimeSpan _checkTimeout;

    /// <param name="checkTimeout">
    /// The time a check gives the device to respond.
    /// </param>
    public OnDeviceLanguagePrecheck(
        OnDeviceLanguageAvailability languages,
        IOnDeviceLanguageSupport? support = null,
        ISpeechPackPrompt? prompt = null,
        ILogger<OnDeviceLanguagePrecheck>? logger = null,
        TimeSpan? checkTimeout = null)
    {
        // With no device support passed, the shared fallback instance is used, so a precheck can
        // always be built and CanCheck then reports that instance's IsSupported.
        _support = support ?? NoOnDeviceLanguageSupport.Instance;
        // The default prompt logs under this class's category, or to the null logger when none is
        // given, so it never needs its own logger.
        _prompt = prompt ?? new LoggingSpeechPackPrompt(logger ?? NullLogger<OnDeviceLanguagePrecheck>.Instance);
        _languages = languages;
        // The null logger lets the class log unconditionally without checking for a missing
        // logger.
        _logger = logger ?? NullLogger<OnDeviceLanguagePrecheck>.Instance;
        // A null timeout means DefaultCheckTimeout, three seconds per check.
        _checkTimeout = checkTimeout ?? DefaultCheckTimeout;
    }

    /// <summary>True when the device supports an on-device language check.</summary>
    public bool CanCheck => _support.IsSupported;

    /// <summary>A cloud recogniser can take a turn the device can't; false on builds that only recognise on the device.</summary>
    public bool IsCloudCapable { get; init; } = true;
}
