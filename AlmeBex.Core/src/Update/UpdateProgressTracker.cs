/*
 * Update progress state: a bar-state value type with a waiting preset, and a tracker holding the
 * last event time and percent behind a lock object.
 */
namespace AlmeBex.Core.Update;

public readonly record struct UpdateProgressBarState(bool IsIndeterminate, double Value)
{
    public static UpdateProgressBarState Waiting { get; }
}

public sealed class UpdateProgressTracker
{
    private readonly object gate = new();
    private DateTimeOffset lastEventAt;
    private double percent;

    public UpdateProgressTracker(DateTimeOffset startedAt)
    {
        // The start time seeds the last event time, so elapsed time is measured from the start
        // until the first event arrives.
        this.lastEventAt = startedAt;
    }

    public double? Percent { get; private set; }
}
