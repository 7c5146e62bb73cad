/*
 * Immutable record of background staging progress: last event time, percent and completion.
 */
namespace AlmeBex.Core.Update;

public sealed record BackgroundStagingSnapshot(
    DateTimeOffset LastEventAt,
    double Percent,
    bool IsComplete);
