using System;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// Tracks how long the main window was on screen (ROADMAP v2.0 "Screen-time KPIs", story
/// 2026-07-04) — the wall-clock head of the learning-efficiency grammar: time on screen vs
/// on-task reading time (the sum of <c>words expected ÷ reading pace</c> over countable
/// reads, computed at read time) and their ratio, Nachspuren's motivational/reflective
/// half. It keeps no ledger of its own: dwell windows are already modeled by the session
/// store's <c>activity_dwell</c> table, so the open/close moments should be emitted via
/// <see cref="UsageSessionTracker.Observe(DateTimeOffset)"/> and land in the <c>ux</c>
/// telemetry stream — aggregate on-screen seconds per family, nothing per-event.
///
/// Pure bookkeeping with an injected clock so headless engine tests pin the arithmetic:
/// repeated opens are idempotent, repeated closes harmless, and the active window always
/// counts from the latest open.
/// </summary>
public sealed class ScreenUsageTimer
{
    /// <summary>
    /// IsOpen reads openedAt under this lock, so anything that writes openedAt must take the same
    /// lock.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Null means no dwell window is open. A value is the moment of the latest open.
    /// </summary>
    private DateTimeOffset? openedAt;

    /// <summary>Whether a dwell window is currently open — the view calls this to make
    /// <c>AddOrUpdate</c> idempotent against a doubled <c>Opened</c>.</summary>
    public bool IsOpen
    {
        get
        {
            // The lock is held only for the null check, so the answer can be out of date as soon
            // as it returns.
            lock (sync)
                return openedAt is not null;
        }
    }

    /// <summary>Opens a dwell window at <paramref name="now"/>; an open window keeps its start.</summary>
    public void Open(DateTimeOffset now)
    {
        lock (sync)
            openedAt ??= now;
    }

    /// <summary>Closes the window and returns how long it was open; null when none was open.</summary>
    public TimeSpan? Close(DateTimeOffset now)
    {
        lock (sync)
        {
            if (openedAt is not { } start)
                return null;
            openedAt = null;
            return now - start;
        }
    }
}
