namespace AlmeBex.Core.Analytics;

/// <summary>
/// The two moments the desktop lifecycle emits into <see cref="UsageSessionTracker"/>:
/// launch/foreground, and "went away" (minimized/backgrounded) or device going to sleep/lock.
/// </summary>
/// <remarks>
/// Beta telemetry wiring: this used to feed a lifetime-total telemetry
/// field. The derived-reading experiments (v1.8+) retired that
/// emission entirely — v2.0 revives it on a new, separate
/// per-day surface ("Never zero" — see <c>ActivityStore.MarkActiveDay</c>).
/// </remarks>
public sealed record UsageLifecycleEvent(
    UsageLifecycleEventKind Kind,
    bool Cold = false,
    int DurationSeconds = 0);
