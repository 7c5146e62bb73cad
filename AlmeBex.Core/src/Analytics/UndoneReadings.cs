using System;
using System.Collections.Generic;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// In-memory record of reads the user has reset this sitting, consulted by
/// <see cref="InsightsProjection"/> so their Insights rows are dropped without waiting on the
/// historical (24-hour final-only) projection query this branch leaves alone. Re-pointing a
/// capture implies the read was never scored against the new book, so <see cref="MarkUndone"/>
/// on the reset path; <see cref="MarkRescored"/> on a successful re-point is idempotent cleanup.
/// </summary>
public sealed class UndoneReadings
{
    /// <summary>
    /// A set, so marking the same session twice is harmless and marking a session rescored that was
    /// never undone does nothing.
    /// </summary>
    private readonly HashSet<Guid> undone = [];

    /// <summary>Drop <paramref name="sessionId"/> from projected Insights rows (reset path).</summary>
    public void MarkUndone(Guid sessionId) => undone.Add(sessionId);

    /// <summary>Clear the undone flag once the same session is genuinely scored again.</summary>
    public void MarkRescored(Guid sessionId) => undone.Remove(sessionId);

    /// <summary>Whether <paramref name="sessionId"/> was reset and not scored again since.</summary>
    public bool IsUndone(Guid sessionId) => undone.Contains(sessionId);

    /// <summary>
    /// Drops every flag at once, so all sessions reset earlier show up in projected rows again.
    /// </summary>
    public void Clear() => undone.Clear();
}
