/*
 * Holds the number of 100-nanosecond .NET ticks in one microsecond.
 */
namespace AlmeBex.Core.CloudBackend.Data.History;

public static class LibraryRestorePoint
{
    private const long TicksPerMicrosecond = 10;
}
