// Stand-in for the camera of the desktop (its webcam): a photo is a copy of the image that
// AlmeBex:Devices:CameraImage names, a video a copy of the clip that AlmeBex:Devices:CameraVideo
// names. Without the setting there is no camera of that kind.
using AlmeBex.Core.Oral;

namespace AlmeBex.Services.Desktop;

public sealed class DesktopCameraService(DesktopDevices devices) : IImageCaptureService, IWebcamCaptureService, IVideoCaptureService
{
    public bool IsSupported => File.Exists(devices.CameraImage);

    /// <summary>The photos come from this webcam.</summary>
    public object? SelectionSource => this;

    public Task<string?> CaptureAsync() => Task.FromResult(IsSupported ? Copy(devices.CameraImage!) : null);

    /// <summary>Nothing of a capture is kept.</summary>
    public void Reset() { }

    public Task<bool> RequestCameraPermissionAsync() => Task.FromResult(File.Exists(devices.CameraVideo));

    public Task<VideoCaptureResult> CaptureVideoAsync(int maxSeconds = OralVideoPolicy.MaxSeconds, CancellationToken ct = default) =>
        Task.FromResult(File.Exists(devices.CameraVideo)
            ? new VideoCaptureResult(OralVideoCaptureOutcome.Returned, Copy(devices.CameraVideo!))
            : new VideoCaptureResult(OralVideoCaptureOutcome.UnavailableDesktop));

    /// <summary>A fresh copy, so a caller may move or delete what it got.</summary>
    private static string Copy(string source)
    {
        var path = Path.Combine(Path.GetTempPath(), $"almebex-camera-{Guid.NewGuid():N}{Path.GetExtension(source)}");
        File.Copy(source, path);
        return path;
    }
}
