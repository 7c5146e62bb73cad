using System;

namespace AlmeBex.Core.Ai;

/// <summary>
/// The gate's view of consent, produced by the shell from the session's terms-acceptance
/// record (<c>GET /v1/entitlements</c>). Immutable value; the seam never caches it past the
/// decision it was asked for ("re-checked at each run", spec §1).
/// </summary>
public sealed record AiConsentState(
    bool Granted,
    string? Version,
    bool Asked,
    bool ViewerIsFamilyManager)
{
    /// <summary>
    /// "Asked, not decided" is <see cref="Granted"/> false with an accepted
    /// <see cref="Version"/> — terms agreed, AI not. <see cref="Asked"/> distinguishes
    /// that from "never asked" (version null), which is a different dialog.
    /// </summary>
    public static readonly AiConsentState Unknown = new(false, null, false, false);
}
