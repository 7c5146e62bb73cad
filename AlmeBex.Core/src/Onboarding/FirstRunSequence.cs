using System.Collections.Generic;

namespace AlmeBex.Core.Onboarding;

/// <summary>First-run tour presentation: welcome → guided path → AI pitch.</summary>
public static class FirstRunSequence
{
    /// <summary>The tour stages at which a fresh install runs the AI pitch.</summary>
    public static readonly IReadOnlyList<OnboardingStage> AiSends = new[] { OnboardingStage.AiPitch };
}
