namespace AlmeBex.Core.Telemetry;

/// <summary>Reports an exception that a UI callback caught rather than let reach the dispatcher.</summary>
public static class DiagnosticsService
{
    public static Task ReportExceptionAsync(Exception exception)
    {
        AppLog.Warning("exception", exception.Message, new { type = exception.GetType().FullName, stack = exception.StackTrace });
        return Task.CompletedTask;
    }
}
