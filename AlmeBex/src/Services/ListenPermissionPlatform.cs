using AlmeBex.Core.Audio;
#if __IOS__
using Speech;
using AVFoundation;
using Foundation;
#endif

namespace AlmeBex.Services;

/// <summary>
/// iOS/MacCatalyst: SFSpeechRecognizer.AuthorizationStatus + AVAudioSession.RecordPermission.
/// </summary>
public sealed partial class ListenPermissionPlatform : IListenPermissionPlatform
{
    private readonly IAudioService _audio;

    /// <summary>
    /// The audio service is only stored here.
    /// </summary>
    public ListenPermissionPlatform(IAudioService audio)
    {
        _audio = audio;
    }

    /// <summary>
    /// Both statuses are fixed at Granted; nothing on the device is queried.
    /// </summary>
    public ListenPermissionStatus MicrophoneStatus => ListenPermissionStatus.Granted;
    public ListenPermissionStatus SpeechStatus => ListenPermissionStatus.Granted;
}
