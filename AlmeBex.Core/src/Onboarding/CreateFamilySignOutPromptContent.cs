namespace AlmeBex.Core.Onboarding;

/// <summary>
/// The prompt copy that asks the caregiver to confirm signing out or to stay.
/// </summary>
public sealed record CreateFamilySignOutPromptContent(
    string TitleKey,
    string BodyKey,
    string? BodyArgument,
    string ConfirmKey,
    string StayKey);
