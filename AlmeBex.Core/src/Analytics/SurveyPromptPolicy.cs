using System;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// Pure rules for the idle-time feedback surface (ROADMAP v1.9). The trigger math lives
/// here so a headless engine test can pin the "at most one prompt a day" guarantee that the
/// Avalonia layer otherwise only exercises on a device — mirroring <see cref="UsageSessionTracker"/>,
/// which keeps the equally easy-to-get-subtly-wrong session-segmentation math out of the UI project.
/// </summary>
public static class SurveyPromptPolicy
{
    /// <summary>
    /// The interval every snooze branch of the safety-net prompt and announce offers, and
    /// the only interval a decline offers — the declaration sheet has no bespoke snooze
    /// control. This is the sole enforcer of the one-prompt-a-day throttle: the session
    /// tracker can emit repeatedly mid-day (short session boundaries, a second qualifying
    /// trigger), and <see cref="MarkShown"/> stamps the offered-timestamp before the learner
    /// chooses, so "dismissed for the day" and "snoozed for an hour" land on the same interval.
    /// </summary>
    public static readonly TimeSpan SnoozeDuration = TimeSpan.FromHours(12);

    /// <summary>
    /// The snooze the learner may choose in <c>FeedbackPromptView</c>'s second, structured
    /// moment only ("Not now"). The prompt re-fires on the next reading day at the latest,
    /// regardless of which button was tapped — the prompt is a permanent feature, not a
    /// one-time tutorial, per the first-use-prompt-on-every-install-snooze decision.
    /// </summary>
    public static readonly TimeSpan InitialProfileSnoozeDuration = TimeSpan.FromHours(24);

    /// <summary>
    /// A decline (post-submit explainer "never again" / close-with-unsent-text "discard")
    /// may skip the trigger gate and offer immediately regardless of how far into the
    /// reading-day threshold the learner is — a learner who has actively declined should
    /// get the opt-out affordance right away, not wait out the usual threshold. The
    /// skip only pays for a days shortfall; the same-day guard still stands, so a decline
    /// never surfaces twice in one reading day.
    /// </summary>
    public const int DeclineOfferedFromAsk = 2;

    /// <summary>
    /// Declared const, unlike the TimeSpan fields above, so its value is copied into every compiled
    /// caller. Other assemblies keep the old number until they are rebuilt. The unit is whole
    /// months.
    /// </summary>
    public const int ReportMonthToleranceMonths = 2;
}
