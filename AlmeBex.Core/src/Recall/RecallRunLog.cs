/*
 * Holds one constant key string named for a recall run stopping early.
 */
namespace AlmeBex.Core.Recall;

public static class RecallRunLog
{
    public const string StoppedEarlyKey = "WordListReport_RecallStoppedEarly";
}
