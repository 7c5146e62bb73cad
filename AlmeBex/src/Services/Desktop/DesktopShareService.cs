// Stand-in for the platform share sheet, which a desktop has none of: "sharing" copies the files
// to the folder the app's exports go to and tells the user where they are.
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Services.Desktop;

public sealed class DesktopShareService : IShareService
{
    public bool IsSupported => true;

    public async Task<bool> ShareFilesAsync(IReadOnlyList<string> filePaths, string title, string text)
    {
        var folder = PageExporter.Folder;
        var copied = new List<string>();
        foreach (var file in filePaths)
        {
            var target = Path.Combine(folder, Path.GetFileName(file));
            if (Path.GetFullPath(file) != target) await Task.Run(() => File.Copy(file, target, overwrite: true));
            copied.Add(target);
        }
        MainWindow.Instance?.DispatcherQueue.TryEnqueue(() => _ = new ContentDialog
        {
            Title = title,
            Content = $"Saved to {string.Join(", ", copied)}.",
            CloseButtonText = "OK",
            XamlRoot = MainWindow.Instance?.Content?.XamlRoot,
        }.ShowNoStealAsync());
        return copied.Count > 0;
    }
}
