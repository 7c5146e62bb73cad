/*
 * Gets and saves the WorksheetHelpStyle asynchronously; GetHelpStyleAsync takes a refresh flag
 * that defaults to false.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Worksheets;

public interface IWorksheetSettingsService
{
    Task<WorksheetHelpStyle> GetHelpStyleAsync(bool refresh = false, CancellationToken ct = default);
    Task SaveHelpStyleAsync(WorksheetHelpStyle style, CancellationToken ct = default);
}
