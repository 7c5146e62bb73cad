using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

/// <summary>
/// Packages the child's own reading into one file set and shares it: the print-layout
/// PDF (same renderer as the Print button, so the parent gets a phone-fit document
/// rather than a screen capture), the full recording, and a plain-text summary. Files
/// never leave the app — they sit in the on-device share staging folder and go out
/// through the platform share sheet; every lead cites the same two short feedback
/// lines the player sees.
/// </summary>
public sealed class ReadingShareBuilder
{
    private readonly IShareService _share;
    private readonly ILogger _logger;

    /// <param name="logger">The caller's category-typed logger, captured at its
    /// construction site, so the entries appear under the caller's category rather
    /// than a synthetic one.</param>
    public ReadingShareBuilder(IShareService share, ILogger logger)
    {
        _share = share;
        _logger = logger;
    }

    /// <summary>
    /// One shareable per-reading kit: an own-scheme, white-paper PDF plus, when
    /// <paramref name="recordingPath"/> is set, the session recording — every file
    /// prefixed with the same timestamp and book title, one destination under
    /// <see cref="StagingFolder"/>. A shareable snapshot per reading: a teacher or a
    /// SLP gets a document that reproduces the scheme the print layout ignores, paths
    /// overwritten rather than re-captured, and the recording is what the
    /// child self-reviews after.
    /// </summary>
    public async Task<bool> ShareOwnReadingAsync(
        byte[] reportPdf, string? bookTitle, DateTimeOffset readAt,
        string? recordingPath, string summaryLine, string shareTitle)
    {
        // A no-op when the folder already exists.
        Directory.CreateDirectory(StagingFolder);
        var files = new List<string> { Path.Combine(StagingFolder, Filename("pdf", bookTitle, readAt)) };
        // The PDF is always the first file, and an existing file at this path is overwritten.
        await File.WriteAllBytesAsync(files[^1], reportPdf);
        // A missing or absent recording yields a PDF-only share.
        if (recordingPath is not null
            && File.Exists(recordingPath))
        {
            // The recording keeps its own extension without the dot: "take.m4a" gives "m4a".
            files.Add(Path.Combine(StagingFolder,
                                   Filename(Path.GetExtension(recordingPath).TrimStart('.'),
                                            bookTitle, readAt)));
            // The copy cannot be cancelled once started.
            await AppStorage.CopyToAsync(recordingPath, files[^1], ct: CancellationToken.None);
        }
        // The result is the share service's own success flag.
        return await _share.ShareFilesAsync(files, shareTitle, summaryLine);
    }

    /// <summary>
    /// "2025-03-01 1730 Little Bear.pdf": the reading's time, then the book title with characters
    /// a file name can't hold taken out.
    /// </summary>
    private static string Filename(string extension, string? bookTitle, DateTimeOffset readAt)
    {
        var title = string.Concat((bookTitle ?? "Reading").Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
        return $"{readAt.ToLocalTime():yyyy-MM-dd HHmm} {(title.Length > 0 ? title : "Reading")}.{extension}";
    }

    /// <summary>
    /// Staged under the system temp folder.
    /// </summary>
    private static string StagingFolder =>
        Path.Combine(Path.GetTempPath(), "Reading-Share");
}
