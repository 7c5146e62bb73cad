namespace AlmeBex.Core.Onboarding;

public enum HomeChecklistStep
{
    ImportBook,
    HearItOut,
    BuildASet,
    AskJas,
}
