using System.IO;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Services;

namespace AlmeBex.Views;

/// <summary>
/// Shares a page as a plain-text file: the text of every TextBlock/TextBox under a root element,
/// saved in the app's temp folder and handed to the share sheet (or opened where there is none).
/// </summary>
internal static class ShareExportService
{
    public const string AlmeBexBrand = "AlmeBex";

    /// <summary>"brand-slug-yyyyMMdd-HHmm.ext" with characters a file name can't hold replaced by '-'.</summary>
    public static string BuildSafeFileName(string brand, string slug, string extension)
    {
        var name = $"{brand}-{slug}-{DateTime.Now:yyyyMMdd-HHmm}";
        var bad = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => bad.Contains(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray());
        return $"{safe}.{extension.TrimStart('.')}";
    }

    /// <summary>Writes the visible text under <paramref name="root"/>, one line per text element; returns the file's path.</summary>
    public static async Task<string> SaveTextAsync(UIElement root, string fileName)
    {
        var text = new StringBuilder();
        Collect(root, text);
        var folder = Path.Combine(Path.GetTempPath(), "AlmeBex", "share");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        await File.WriteAllTextAsync(path, text.ToString());
        return path;
    }

    /// <summary>Saves <paramref name="bytes"/> (an image) under <paramref name="fileName"/> and shares it.</summary>
    public static async Task ShareBytesAsync(byte[] bytes, string fileName, string title, string text)
    {
        var folder = Path.Combine(Path.GetTempPath(), "AlmeBex", "share");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        await File.WriteAllBytesAsync(path, bytes);
        await ShareFileAsync(path, title, text);
    }

    /// <summary>
    /// The platform share sheet; without one (desktop) the file is opened in its default app so
    /// the user can still pass it on.
    /// </summary>
    public static async Task ShareFileAsync(string path, string title, string? text = null)
    {
        var share = App.Services.GetService<IShareService>();
        if (share is { IsSupported: true } && await share.ShareFilesAsync([path], title, text ?? title))
            return;
        await Windows.System.Launcher.LaunchUriAsync(new Uri(path));
    }

    private static void Collect(DependencyObject element, StringBuilder text)
    {
        if (element is UIElement { Visibility: Visibility.Collapsed })
            return;
        var line = element switch
        {
            TextBlock block => block.Text,
            TextBox box => box.Text,
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(line))
            text.AppendLine(line.Trim());
        var count = VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < count; i++)
            Collect(VisualTreeHelper.GetChild(element, i), text);
    }
}
