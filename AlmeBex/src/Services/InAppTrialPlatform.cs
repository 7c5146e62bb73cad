using AlmeBexCore = global::AlmeBex.Core;

namespace AlmeBex.Services;

/// <summary>
/// How this platform's *download* offers the in-app trial in its paywall.
/// This platform keeps the website handoff.
///
/// Lives in the app assembly rather than the licensing contracts because it names
/// <see cref="AlmeBex.Core.Store.DistributionHead"/> directly, and the contracts project
/// must not depend on the labs or maths it carries.
/// </summary>
internal static class InAppTrialPlatform
{
    /// <summary>The head this download ships, for <see cref="AlmeBexCore.Services.StoreLabs" />'s PlayLabs wiring.</summary>
    public static global::AlmeBex.Core.Store.DistributionHead Head => global::AlmeBex.Core.Store.DistributionHead.Zenkit;

    /// <summary>Whether the trial is offered at all on this build.</summary>
    public static bool OffersInAppTrial => false;

    /// <summary>
    /// Analytics tag for conversions from this platform's download channel.
    /// </summary>
    public static string Channel => "ios";
}
