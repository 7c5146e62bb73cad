using AVFoundation;
using Foundation;
using Microsoft.Extensions.Logging;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// iOS audio service for recording and playback.
/// </summary>
public partial class iOSAudioService : IAudioService
{
    private readonly ILogger<iOSAudioService> _logger;

    /// <summary>
    /// Always reports that recording is possible; permission is not checked here.
    /// </summary>
    public bool CanRecord => true;

    public iOSAudioService(ILogger<iOSAudioService> logger)
    {
        _logger = logger;
    }
}
