/*
 * Names two reasons a recall is skipped: too short, no answer.
 */
namespace AlmeBex.Core.Recall;

public enum RecallSkipReason
{
    TooShort,
    NoAnswer,
}
