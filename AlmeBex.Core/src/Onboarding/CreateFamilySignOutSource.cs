namespace AlmeBex.Core.Onboarding;

/// <summary>Where on the create-family page a sign-out was asked for.</summary>
public enum CreateFamilySignOutSource
{
    SignOutLink,
    DuplicateWarning,
}
