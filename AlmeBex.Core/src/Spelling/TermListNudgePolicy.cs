using System;

namespace AlmeBex.Core.Spelling;

/// <summary>
/// Fixed nudge policy split by list semantics. Every instant comes from the recorder-backed date;
/// no state of the machine is persisted for this. The calendar window keeps the shipped 42-day
/// size as documented behavior and adds equivalent absolute <see cref="TimeSpan"/> constants so
/// the policy is explicit at the UTC-normalized instant boundary, not in calendar days.
/// </summary>
public static class TermListNudgePolicy
{
    public const int StaleAfterDays = 70;
    public const int CalendarWindowDays = 42;
    public const int CalendarExpiryDays = 180;

    /// <summary>
    /// 70 days as an absolute span, 70 × 24 = 1,680 hours, compared at instants.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(StaleAfterDays);
    /// <summary>
    /// 42 × 24 = 1,008 hours. CalendarExpiryDays has no span form here.
    /// </summary>
    public static readonly TimeSpan CalendarWindow = TimeSpan.FromDays(CalendarWindowDays);
}
