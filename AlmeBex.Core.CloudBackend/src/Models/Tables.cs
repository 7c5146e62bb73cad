namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>Cloud table names the offline outboxes name their writes by.</summary>
public static class Tables
{
    public const string RecallCheckRuns = "recall_check_runs";
}
