namespace AlmeBex.Core.Analytics;

/// <summary>
/// The two moments the desktop lifecycle emits into <see cref="UsageSessionTracker"/>:
/// launch/foreground, and "went away" (minimized/backgrounded) or device going to sleep/lock.
/// </summary>
/// <remarks>
/// Beta telemetry wiring, committee issue #19: this used to feed a lifetime-total telemetry
/// field. The derived-reading experiments (v1.8+, ROADMAP archived 2026-06-18) retired that
/// emission entirely (v1.8 checklist item 5) — ROADMAP v2.0 revives it on a new, separate
/// per-day surface ("Never zero" — see <c>ActivityStore.MarkActiveDay</c>).
/// </remarks>
public sealed record UsageLifecycleEvent(
    UsageLifecycleEventKind Kind,
    bool Cold = false,
    int DurationSeconds = 0);
