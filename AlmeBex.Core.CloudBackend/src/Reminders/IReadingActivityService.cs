/*
 * Declares one asynchronous call that records activity under a kind string.
 */
namespace AlmeBex.Core.CloudBackend.Reminders;

public interface IReadingActivityService
{
    Task RecordAsync(string kind, CancellationToken ct = default);
}
