/*
 * AskAsync takes a JPEG worksheet, nullable OCR text, help style, UI language and message history,
 * and returns a string.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Worksheets;

public interface IWorksheetTutorService
{
    bool IsConfigured { get; }

    Task<string> AskAsync(
        byte[] imageJpeg,
        string? ocrText,
        WorksheetHelpStyle helpStyle,
        string uiLanguage,
        IReadOnlyList<WorksheetMessage> history,
        CancellationToken ct = default);
}
