using System;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// The lifecycle detector <see cref="UsageSessionTracker"/> used to also feed the v1.8
/// derived-reading system (per-window reading-active totals); that system retired with
/// v1.8 item 5 (ROADMAP archived 2026-06-18) and so did this tracker's reading-minute
/// measurement. <see cref="UsageLifecycleKind.Launch"/>/<see cref="UsageLifecycleKind.ClosedWhileActive"/>
/// now sit upstream of ROADMAP v2.0's "Screen-time KPIs" story (engine-only, pending this
/// branch unit's merge) — which rebuilds the user-visible/export screen-time KPI explicitly,
/// as an intended product change, on a separate per-day surface
/// (<c>ActivityStore.MarkActiveDay</c>) from the retired beta lifetime-total telemetry field.
/// </summary>
/// <remarks>
/// A new session starts when the app is closed (exited) or the device is asleep/locked for
/// more than <see cref="DefaultNewSessionThreshold"/> (default 5 minutes).
///
/// The desktop main window is minimized to the tray (and restored, raised, from the tray
/// icon), never destroyed — ROADMAP v1.8's stated precondition for a new trigger
/// ("If the product ever ships a tray/menu-bar always-running mode, revisit"), met outside
/// this tracker *by that milestone's own checklist* — "`TrayIconService` in `AlmeBex.Avalonia`,
/// the same window-ownership fact ... confirmed pre-existing" — not by a deliberate triage of
/// the committee's biased input, so the decision to revisit it and add a
/// close/return-to-background trigger belongs to ROADMAP v2.0 (see
/// docs/decisions/007-derived-reading-retirement-v2_0.md "Context").
///
/// Not thread-safe; callers marshal onto one thread (the Avalonia UI thread in
/// production, the test thread in headless tests).
/// </remarks>
public sealed class UsageSessionTracker
{
    /// <summary>Default new-session threshold: 5 minutes of closed/away time.</summary>
    public static readonly TimeSpan DefaultNewSessionThreshold = TimeSpan.FromSeconds(300);

    /// <summary>
    /// Fixed for the life of the instance. Changing the threshold needs a new tracker.
    /// </summary>
    private readonly TimeSpan newSessionThreshold;
    private readonly object sync = new();

    /// <summary>
    /// False after construction, so a new tracker starts with no session open.
    /// </summary>
    private bool open;
    /// <summary>
    /// Null after construction, before any activity has been seen.
    /// </summary>
    private DateTimeOffset? lastActiveAt;
    /// <summary>
    /// Null after construction. Set only while the app is closed or away.
    /// </summary>
    private DateTimeOffset? closedAt;
    /// <summary>
    /// Starts at TimeSpan.Zero.
    /// </summary>
    private TimeSpan accumulatedActiveTime;

    public UsageSessionTracker(TimeSpan? newSessionThreshold = null)
    {
        // Only a null argument picks the 5-minute default. An explicit TimeSpan is kept exactly as
        // given, including zero, with no range check.
        this.newSessionThreshold = newSessionThreshold ?? DefaultNewSessionThreshold;
    }
}
