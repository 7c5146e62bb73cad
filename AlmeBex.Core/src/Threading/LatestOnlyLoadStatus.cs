/*
 * Three outcomes a load can end in: published, superseded, or failed.
 */
namespace AlmeBex.Core.Threading;

public enum LatestOnlyLoadStatus
{
    Published,
    Superseded,
    Failed,
}
