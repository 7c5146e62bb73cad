/*
 * Lists the onboarding stages: Welcome, then AiPitch.
 */
namespace AlmeBex.Core.Onboarding;

public enum OnboardingStage
{
    Welcome,
    AiPitch,
}
