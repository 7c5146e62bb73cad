using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Services;

/// <summary>The paywall surface on screen, if any.</summary>
public static class ActivePaywallSurface
{
    public static object? Current { get; set; }
}

/// <summary>Saves the reader's library list to a file they keep, whatever their licence.</summary>
public static class PageExporter
{
    /// <summary>The folder the app's exports go to: the documents folder, made when it doesn't exist yet.</summary>
    public static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);

    public static async Task ExportAsync(Frame frame, ILogger logger)
    {
        try
        {
            var books = await App.Services.GetRequiredService<IBookRepository>().GetForCurrentUserAsync();
            var folder = Folder;
            var path = Path.Combine(folder, $"AlmeBex library {DateTime.Now:yyyy-MM-dd HHmm}.json");
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(books, new JsonSerializerOptions { WriteIndented = true }));
            logger.LogInformation("Library exported to {Path}", path);
            await Show(frame, "Library exported", $"Saved {books.Count} books to {path}.");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Library export failed");
            await Show(frame, "Export failed", e.Message);
        }
    }

    private static async Task Show(Frame frame, string title, string text) =>
        await new ContentDialog { Title = title, Content = text, CloseButtonText = "OK", XamlRoot = frame.XamlRoot }.ShowAsync();
}
