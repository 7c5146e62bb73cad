using System.Text.Json;

namespace AlmeBex.Core.Recording;

/// <summary>
/// The saved page takes on this device: one JSON file a take in the data folder's PageRecordings.
/// </summary>
public static class RecordingStore
{
    public static string Folder => Path.Combine(LocalPaths.Data, "PageRecordings");

    public static void Save(PageRecording recording)
    {
        Directory.CreateDirectory(Folder);
        var name = $"{recording.PageId:N}_{recording.SavedAt.UtcTicks}_{recording.RecordingRole}.json";
        File.WriteAllText(Path.Combine(Folder, name), JsonSerializer.Serialize(recording));
    }

    /// <summary>Every saved take, oldest first; null when the folder can't be read.</summary>
    public static List<PageRecording>? LoadAll()
    {
        try
        {
            if (!Directory.Exists(Folder)) return [];
            var all = new List<PageRecording>();
            foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
            {
                try
                {
                    if (JsonSerializer.Deserialize<PageRecording>(File.ReadAllText(file)) is { } recording) all.Add(recording);
                }
                catch (JsonException) { }
            }
            return all.OrderBy(r => r.SavedAt).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The newest take of each page and role, for the books <paramref name="includeBook"/> accepts.</summary>
    public static List<PageRecording>? Load(Func<Guid?, bool> includeBook) =>
        LoadAll()?
            .Where(r => includeBook(r.BookId))
            .GroupBy(r => (r.PageId, r.RecordingRole))
            .Select(g => g.Last())
            .ToList();

    /// <summary>The newest single-page take of the page, or null when it has none.</summary>
    public static PageRecording? LoadResult(Guid pageId) =>
        LoadAll()?.LastOrDefault(r => r.PageId == pageId && r.RecordingRole == PracticeRecordingRole.BookPage);
}
