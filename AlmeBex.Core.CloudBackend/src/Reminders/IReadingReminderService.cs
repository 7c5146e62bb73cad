/*
 * Declares asynchronous reads and saves of ReadingReminderSettings, plus a separate call that
 * keeps the stored time zone current.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Reminders;

public interface IReadingReminderService
{
    Task<ReadingReminderSettings> GetAsync(bool refresh = false, CancellationToken ct = default);
    Task SaveAsync(ReadingReminderSettings settings, CancellationToken ct = default);
    Task EnsureTimezoneCurrentAsync(CancellationToken ct = default);
}
