using System;

namespace AlmeBex.Core.Ai;

/// <summary>
/// Which out-of-the-blue announce is due (C2 &amp; C4, spec
/// ai-engine-consent-gate-2026-07-12). Pure and side-effect free — the client owns the
/// persisted stamp writes (<c>Settings.KeyAiAnnounceLastAtUtc</c>). Clock is injected.
///
/// Fresh mint announces at every up-to-date sign-in. Version-update mode uses a rolling
/// 7-day cadence against the same one stamp, and always resets it.
/// </summary>
public static class AiConsentAnnounceRules
{
    /// <summary>The rolling cadence for version-update announces (fresh mint has none).</summary>
    public static readonly TimeSpan AnnounceInterval = TimeSpan.FromDays(7);
}
