using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
#if __IOS__
using AVFoundation;
using UIKit;
using UniformTypeIdentifiers;
#endif
using AlmeBex.Core.Oral;

namespace AlmeBex.Services;

public sealed class VideoCaptureService : IVideoCaptureService
{
    private const string MovieType = "public.movie";

    internal static string RecordingFolder =>
        Path.Combine(Core.LocalPaths.Data, "Recordings");

    private static void PruneOldRecordings()
    {
        // Keep the 5 most recent video recordings, delete the rest.
        try
        {
            var dir = RecordingFolder;
            if (!Directory.Exists(dir)) return;
            // Only .mp4 files count, newest first by last write. With 8 files, Skip(5) leaves the
            // 3 oldest to delete.
            var oldest = Directory.GetFiles(dir, "*.mp4")
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(5)
                .Select(f => f.FullName);
            foreach (var p in oldest) TryDelete(p);
        }
        catch
        {
            // best-effort
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // best-effort
        }
    }

    public async Task<bool> RequestCameraPermissionAsync()
    {
#if __IOS__
        var status = AVCaptureDevice.GetAuthorizationStatus(AVAuthorizationMediaType.Video);
        if (status == AVAuthorizationStatus.Authorized)
        {
            return true;
        }

        if (status == AVAuthorizationStatus.NotDetermined)
        {
            return await AVCaptureDevice.RequestAccessForMediaTypeAsync(AVAuthorizationMediaType.Video);
        }

        // Denied or restricted: nothing the app can do without Settings.
        return false;
#else
        // No camera recorder on desktop.
        return false;
#endif
    }

    public async Task<VideoCaptureResult> CaptureVideoAsync(int maxSeconds = OralVideoPolicy.MaxSeconds, CancellationToken ct = default)
    {
#if __IOS__
        var picker = new UIImagePickerController
        {
            SourceType = UIImagePickerControllerSourceType.Camera,
            MediaTypes = new[] { MovieType },
            VideoMaximumDuration = maxSeconds,
        };

        // RunContinuationsAsynchronously keeps the awaiting code from running inside the picker's
        // event handler.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        picker.FinishedPickingMedia += (_, e) =>
        {
            picker.DismissViewController(true, null);
            try
            {
                var sourceUrl = e.MediaUrl;
                // A missing media URL or path resolves to null, which the caller reports as
                // Cancelled.
                if (sourceUrl?.Path is not { } sourcePath)
                {
                    done.TrySetResult(null);
                    return;
                }

                // Pruning runs before the copy, so afterwards the folder holds at most six
                // recordings: the five kept plus the new one.
                PruneOldRecordings();
                var dest = Path.Combine(RecordingFolder,
                    $"video-{DateTimeOffset.UtcNow:yyyyMMddTHHmmss.fffffff}.mp4");
                File.Copy(sourcePath, dest, overwrite: true);
                done.TrySetResult(dest);
            }
            catch
            {
                // Any failure in pruning or copying also resolves to null and is reported as
                // Cancelled. A presentation failure is the only Error result.
                done.TrySetResult(null);
            }
        };

        picker.Canceled += (_, _) =>
        {
            picker.DismissViewController(true, null);
            done.TrySetResult(null);
        };

        var presented = await WindowResolution.PresentFromActiveWindowAsync(picker);
        if (!presented)
        {
            return new VideoCaptureResult(OralVideoCaptureOutcome.Error, null,
                "Could not present the video recorder.");
        }

        // This is registered only after presentation succeeds, so a picker that was never shown is
        // never dismissed.
        using var cancellationRegistration = ct.Register(() =>
        {
            picker.DismissViewController(true, null);
            done.TrySetResult(null);
        });
        var resultPath = await done.Task;

        return string.IsNullOrEmpty(resultPath)
            ? new VideoCaptureResult(OralVideoCaptureOutcome.Cancelled, null)
            : new VideoCaptureResult(OralVideoCaptureOutcome.Returned, resultPath);
#else
        return new VideoCaptureResult(OralVideoCaptureOutcome.UnavailableDesktop);
#endif
    }
}

/// <summary>
/// Encoded image bytes of a rendered element with its pixel size.
/// </summary>
internal readonly record struct RasterJpeg(byte[] Bytes, int PixelWidth, int PixelHeight);

/// <summary>
/// Renders a UI element to PNG bytes, with the pixels unpremultiplied by
/// Velbelor.Charting's RgbaBitmap.
/// </summary>
internal static class VisualRaster
{
    public static async Task<RasterJpeg> RenderAsync(Microsoft.UI.Xaml.FrameworkElement element)
    {
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(element);

        var width = (uint)bitmap.PixelWidth;
        var height = (uint)bitmap.PixelHeight;
        var pixelBuffer = await bitmap.GetPixelsAsync();
        // The pixels are unpremultiplied because the encoder below is told the alpha is straight.
        var unpremultiplied = Velbelor.Charting.RgbaBitmap.UnpremultiplyRgba(pixelBuffer.ToArray());

        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder
            .CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
            width,
            height,
            96,
            96,
            unpremultiplied);
        await encoder.FlushAsync();

        // The stream must be rewound after flushing, or the copy below would start at the end and
        // read no bytes.
        stream.Seek(0);
        using var encoded = stream.AsStreamForRead();
        using var buffer = new MemoryStream();
        await encoded.CopyToAsync(buffer);

        return new RasterJpeg(buffer.ToArray(), (int)width, (int)height);
    }
}

/// <summary>
/// Shared per-voice install wording for the Settings voices dialog and the
/// practice speaker flyout, so both describe a voice the same way.
/// </summary>
internal static class VoiceInstallCopy
{
    public static string NoVoiceHint => Strings.L("Settings_IosVoices_NoVoiceHint", "No voice is installed for this language.");

    /// <summary>
    /// Label of the control that installs a voice.
    /// </summary>
    public static string InstallVoiceLabel => Strings.L("Settings_IosVoices_InstallVoice", "Install voice");

    /// <summary>
    /// Label of the action that opens the system settings to add voices.
    /// </summary>
    public static string AddVoicesLabel => Strings.L("Settings_IosVoices_AddVoices", "Add voices");

    /// <summary>
    /// Hint shown next to <see cref="AddVoicesLabel"/>.
    /// </summary>
    public static string MoreVoicesHint => Strings.L("Settings_IosVoices_MoreVoicesHint", "More voices can be added in the system settings.");
}
