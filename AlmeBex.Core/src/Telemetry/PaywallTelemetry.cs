using System.Runtime.CompilerServices;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// The paywall's event names and the only values a paywall event's properties may carry.
///
/// <para>These describe which screen was seen and which answer was given, never what the user
/// was doing. Every property is advisory — the durable entitlement record is the subscription
/// service's and never reads one of these.</para>
/// </summary>
public static class PaywallTelemetry
{
    /// <summary>The paywall page became visible.</summary>
    public const string ShownEvent = "paywall.shown";

    /// <summary>
    /// Shares the paywall. prefix with ShownEvent. Like every paywall event it is advisory: the
    /// subscription service's entitlement record never reads it, so it carries nothing durable
    /// about the purchase.
    /// </summary>
    public const string PurchaseEvent = "paywall.purchase";

    /// <summary>No managed entitlement and trial access was refused.</summary>
    public const string NoLicenceShownEvent = "no_licence.shown";

    /// <summary>A deliberate action on that state — the user opened licensing (parent sign-in / manage).</summary>
    public const string NoLicenceActionEvent = "no_licence.action";

    /// <summary>
    /// Every reason a trial or paywall route can carry, plus the vocabulary route attribution
    /// and lifecycle telemetry already use.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownTrialReasons =
    [
        TrialReasons.WantToShare,
        TrialReasons.WantToCast,
        TrialReasons.ReadMoreIntoSystem,
        TrialReasons.WaitingForAuthority,
        "wants_subtitles", "offered_by_license_window",
        "offered_by_wizard", "offered_by_skip_guard", "offered_by_profile_switcher",
        "offered_by_resume_guard",
    ];
}
