using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlmeBex.Views;

namespace AlmeBex.Services;

/// <summary>Hands a page's bytes to the platform: saved through the file picker, shared, or opened.</summary>
public static class PlatformFilePickerBridge
{
    /// <summary>Saves <paramref name="bytes"/> where the file picker puts it (the documents folder on the desktop); null when cancelled.</summary>
    public static async Task<string?> SaveBytesAsync(byte[] bytes, string suggestedName, IReadOnlyList<string>? fileTypeChoices = null)
    {
        var name = AlmeBex.Helpers.MarkReview.SanitizeFileName(suggestedName);
        var target = await App.Services.GetRequiredService<IFilePickerService>().SaveFileAsync(name, fileTypeChoices?.ToArray() ?? [Path.GetExtension(name)]);
        if (target is null) return null;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await File.WriteAllBytesAsync(target, bytes);
        App.Services.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(PlatformFilePickerBridge)).LogInformation("Saved {Name} to {Path}", name, target);
        await new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Saved",
            Content = $"Saved to {target}.",
            CloseButtonText = "OK",
            XamlRoot = MainWindow.Instance?.Content?.XamlRoot,
        }.ShowNoStealAsync();
        return target;
    }

    /// <summary>Shares <paramref name="bytes"/> as <paramref name="fileName"/> through the share service.</summary>
    public static Task ShareBytesAsync(byte[] bytes, string fileName, string title) =>
        ShareExportService.ShareBytesAsync(bytes, AlmeBex.Helpers.MarkReview.SanitizeFileName(fileName), title, title);

    /// <summary>
    /// Opens the file at <paramref name="url"/> in the app the system has for it. Where no app takes it,
    /// a copy is saved through the file picker under <paramref name="suggestedFileName"/>, and the page says where.
    /// </summary>
    public static async Task OpenWithMatchingAppAsync(Uri url, string suggestedFileName, IReadOnlyList<string> fileTypeChoices)
    {
        try
        {
            if (await Windows.System.Launcher.LaunchUriAsync(url)) return;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No opener is installed (xdg-open on Linux).
        }
        await SaveBytesAsync(await File.ReadAllBytesAsync(url.LocalPath), suggestedFileName, fileTypeChoices);
    }
}

/// <summary>Stages a reading's archive and hands it to the share service.</summary>
public static class ReadingShareStaging
{
    public static Task HandoffAsync(byte[] bytes, string sharedName) =>
        PlatformFilePickerBridge.ShareBytesAsync(bytes, sharedName, sharedName);
}
