using System;

namespace AlmeBex.Core.Onboarding;

/// <summary>First-run fast path for readers who choose to skip the onboarding tour.</summary>
public static class FirstRunFastPath
{
    /// <summary>The telemetry event name that records the fast-path choice.</summary>
    public const string TelemetryEvent = "onboarding.fast_path";

    /// <summary>The implicit-skip window after first launch.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(48);
}
