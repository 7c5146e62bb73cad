// Settings of the desktop's device stand-ins (section AlmeBex:Devices; from the environment as
// AlmeBex__Devices__MicrophoneWav etc.): the files that stand for the microphone, the camera and
// the file dialogs on a machine that has none of them.
namespace AlmeBex.Services.Desktop;

public sealed class DesktopDevices
{
    /// <summary>The WAV the microphone stand-in "hears", from its start, in real time.</summary>
    public string? MicrophoneWav { get; set; }

    /// <summary>The image the camera stand-in returns for a photo.</summary>
    public string? CameraImage { get; set; }

    /// <summary>The video the camera stand-in returns for a recording.</summary>
    public string? CameraVideo { get; set; }

    /// <summary>The files the file dialogs pick (each dialog takes those of its kind).</summary>
    public string[] PickFiles { get; set; } = [];
}
