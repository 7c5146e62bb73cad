/*
 * PickFilesAsync moves to the main thread, where Present maps extensions to content types and
 * shows an import picker. The picker's events settle a task completion source with the chosen
 * URLs, or with an empty array on cancel. Each file URL is then copied on a worker thread into the
 * documents folder, replacing any file with the same name. SaveFileAsync writes an empty temporary
 * file under the requested name and offers it to an export picker. PickFileAsync reuses
 * PickFilesAsync and keeps the first path.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using UIKit;
using UniformTypeIdentifiers;
using AlmeBex.Services;
using Dispatcher = UIKit.UIApplication;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// Picks files with UIDocumentPickerViewController and copies each pick into the app's documents
/// folder, so callers get plain file-system paths.
/// </summary>
public class iOSFilePickerService : IFilePickerService
{
    private readonly ILogger<iOSFilePickerService> _logger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public iOSFilePickerService(ILogger<iOSFilePickerService> logger)
    {
        _logger = logger;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Present(string[] extensions, bool multiple, 
        TaskCompletionSource<Foundation.NSUrl[]> completion)
    {
        // Extensions are lowercased and mapped to content types, and unknown ones are dropped:
        // ".PDF" and ".md" yield only the PDF type. If nothing is left, the task faults with
        // ArgumentException, which PickFilesAsync catches, logs and turns into null.
        var utTypes = extensions
            .Select(ext => ext.ToLowerInvariant())
            .Select(ext => ext switch
            {
                ".xlsx" => UTType.CreateFromMimeType("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
                ".xls" => UTType.CreateFromMimeType("application/vnd.ms-excel"),
                ".docx" => UTType.CreateFromMimeType("application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
                ".doc" => UTType.CreateFromMimeType("application/msword"),
                ".txt" => UTType.CreateFromMimeType("text/plain"),
                ".csv" => UTType.CreateFromMimeType("text/csv"),
                ".pdf" => UTType.CreateFromMimeType("application/pdf"),
                ".zip" => UTType.CreateFromMimeType("application/zip"),
                ".almebex-workspace" => UTType.CreateFromMimeType("application/almebex.workspace+zip"),
                ".png" => UTType.CreateFromMimeType("image/png"),
                ".jpg" or ".jpeg" => UTType.CreateFromMimeType("image/jpeg"),
                ".heic" => UTType.CreateFromMimeType("image/heic"),
                _ => null
            })
            .Where(t => t != null)
            .ToArray();

        if (utTypes.Length == 0)
        {
            completion.SetException(new ArgumentException("No supported file extensions provided"));
            return;
        }

        try
        {
            // asCopy: true makes the picker hand over copies of the chosen files rather than the
            // originals.
            var picker = new UIDocumentPickerViewController(utTypes!, asCopy: true)
            {
                AllowsMultipleSelection = multiple
            };

            picker.DidPickDocumentAtUrls += (sender, e) =>
            {
                // A selection settles the task with its URLs and a cancel settles it with an empty
                // array, so the caller treats both as normal completion.
                completion.SetResult(e.Urls);
            };

            picker.WasCancelled += (sender, e) =>
            {
                completion.SetResult(Array.Empty<Foundation.NSUrl>());
            };

            var rootVC = UIApplication.SharedApplication?.KeyWindow?.RootViewController;
            rootVC?.PresentViewController(picker, true, null);
        }
        catch (Exception ex)
        {
            completion.SetException(ex);
        }
    }

    /// <summary>
    /// This uses the multi-select picker too and returns only the first copied path, or null when
    /// nothing was picked or picking failed.
    /// </summary>
    public async Task<string?> PickFileAsync(string[] extensions)
    {
        if (extensions == null || extensions.Length == 0)
            return null;

        var result = await PickFilesAsync(extensions);
        return result?.Length > 0 ? result[0] : null;
    }

    public async Task<string[]?> PickFilesAsync(string[] extensions)
    {
        if (extensions == null || extensions.Length == 0)
            return null;

        var completion = new TaskCompletionSource<Foundation.NSUrl[]>();

        // InvokeOnMainThread runs synchronously, so Present has already shown the picker or
        // faulted the task before the await begins.
        Dispatcher.SharedApplication.InvokeOnMainThread(() =>
        {
            Present(extensions, multiple: true, completion);
        });

        try
        {
            var urls = await completion.Task;
            if (urls.Length == 0)
                return Array.Empty<string>();

            var paths = new List<string>();
            foreach (var url in urls)
            {
                // URLs that are not file URLs are skipped, so the result can be shorter than the
                // selection.
                if (url.IsFileUrl)
                {
                    var localPath = await Task.Run(() =>
                    {
                        var readableUrl = new Foundation.NSUrl(url.Path!, false);
                        var localFilePath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            Path.GetFileName(readableUrl.Path!));

                        // The existing file is deleted first because File.Copy without overwrite
                        // throws when the target exists.
                        if (File.Exists(localFilePath))
                            File.Delete(localFilePath);

                        System.IO.File.Copy(readableUrl.Path!, localFilePath);
                        return localFilePath;
                    });
                    paths.Add(localPath);
                }
            }

            return paths.ToArray();
        }
        catch (Exception ex)
        {
            // A failure returns null, while a cancel returns an empty array, so callers can tell
            // the two apart.
            _logger.LogError(ex, "Failed to pick files");
            return null;
        }
    }

    public async Task<string?> SaveFileAsync(string defaultName, string[] extensions)
    {
        if (string.IsNullOrEmpty(defaultName))
            return null;

        var completion = new TaskCompletionSource<string?>();

        Dispatcher.SharedApplication.InvokeOnMainThread(() =>
        {
            try
            {
                // The returned path is this temporary file, which stays empty here, not the
                // location the user chose in the picker.
                var tempDir = Path.GetTempPath();
                var tempFilePath = Path.Combine(tempDir, defaultName);

                File.WriteAllText(tempFilePath, "");

                var tempUrl = new Foundation.NSUrl(tempFilePath, false);
                var picker = new UIDocumentPickerViewController([tempUrl], UIDocumentPickerMode.ExportToService);

                picker.DidPickDocumentAtUrls += (sender, e) =>
                {
                    completion.SetResult(tempFilePath);
                    picker.DismissViewController(picker.ModalInPopover, null);
                };

                picker.WasCancelled += (sender, e) =>
                {
                    completion.SetResult(null);
                    picker.DismissViewController(picker.ModalInPopover, null);
                };

                var rootVC = UIApplication.SharedApplication?.KeyWindow?.RootViewController;
                rootVC?.PresentViewController(picker, true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save file");
                // A failure while setting up the picker returns null, the same as a cancel.
                completion.SetResult(null);
            }
        });

        return await completion.Task;
    }
}
