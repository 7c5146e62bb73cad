namespace AlmeBex.Services;

/// <summary>Takes a photo (a page, a worksheet, a spelling sheet) and returns it as a local image file.</summary>
public interface IImageCaptureService
{
    bool IsSupported { get; }

    /// <summary>The capture source the photos currently come from (the camera itself or a webcam service).</summary>
    object? SelectionSource { get; }

    /// <summary>Path of the photo taken; null when cancelled.</summary>
    Task<string?> CaptureAsync();

    /// <summary>Forgets the previous capture.</summary>
    void Reset();
}

/// <summary>Takes a photo with a webcam attached to the computer.</summary>
public interface IWebcamCaptureService
{
    bool IsSupported { get; }

    /// <summary>Path of the photo taken; null when cancelled.</summary>
    Task<string?> CaptureAsync();
}

/// <summary>For platforms without a camera: nothing is ever captured.</summary>
public sealed class NoOpImageCaptureService : IImageCaptureService
{
    public bool IsSupported => false;
    public object? SelectionSource => null;
    public Task<string?> CaptureAsync() => Task.FromResult<string?>(null);
    public void Reset() { }
}

/// <summary>For machines without a webcam: nothing is ever captured.</summary>
public sealed class NoOpWebcamCaptureService : IWebcamCaptureService
{
    public bool IsSupported => false;
    public Task<string?> CaptureAsync() => Task.FromResult<string?>(null);
}

/// <summary>Records a video clip with the device camera.</summary>
public interface IVideoCaptureService
{
    Task<bool> RequestCameraPermissionAsync();

    Task<VideoCaptureResult> CaptureVideoAsync(int maxSeconds = Core.Oral.OralVideoPolicy.MaxSeconds, CancellationToken ct = default);
}

/// <summary>Converts HEIF/HEIC photos for upload.</summary>
public interface IHeifImageConverter
{
}
