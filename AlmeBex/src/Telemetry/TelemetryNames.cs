namespace AlmeBex.Telemetry;

/// <summary>Names of the app's own telemetry events.</summary>
public static class TelemetryEvents
{
    public const string ChecklistState = "onboarding.checklist_state";
    public const string GraceViewHidden = "wordlist.grace_view_hidden";
    public const string RecallRunStarted = "wordlist.recall_run_started";
    public const string ScreenUsage = "screen.usage";
    public const string LibraryLoad = "library.load";
    public const string Trace = "trace";
}

/// <summary>Page names as navigation events report them.</summary>
public static class TelemetryPageNames
{
    public const string HomePage = "Home";
}

/// <summary>How a tracked operation ended.</summary>
public enum TelemetryResult
{
    Success,
    Failure,
}
