/*
 * Lists the reasons a grade may be missing, with None first.
 */
namespace AlmeBex.Core.Grading;

public enum GradeUnavailableReason
{
    None,
    TooShort,
    UnsupportedLanguage,
}
