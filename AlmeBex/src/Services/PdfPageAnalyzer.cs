using UglyToad.PdfPig;

namespace AlmeBex.Services;

/// <summary>The PDF picked for import: its name and page count.</summary>
public sealed class PdfPageAnalyzer(string? path)
{
    public string? Path => path;

    /// <summary>False when no PDF was picked or it can't be opened.</summary>
    public bool TryGetInfo(out string fileName, out int totalPages)
    {
        fileName = path is null ? "" : System.IO.Path.GetFileName(path);
        totalPages = 0;
        if (path is null || !File.Exists(path)) return false;
        try
        {
            using var document = PdfDocument.Open(path);
            totalPages = document.NumberOfPages;
            return totalPages > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
