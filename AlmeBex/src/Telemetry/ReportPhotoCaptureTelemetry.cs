namespace AlmeBex.Telemetry;

/// <summary>Events for a sheet photo taken for a spelling report: only the source, the outcome and the failure's exception type.</summary>
public static class ReportPhotoCaptureTelemetry
{
    public const string Succeeded = "report.photo_capture.succeeded";
    public const string Failed = "report.photo_capture.failed";

    public static IEnumerable<KeyValuePair<string, string>> AsProperties(ReportPhotoCaptureFailure failure) =>
        [new("failure", failure.Kind)];
}

/// <param name="Source">camera, webcam or gallery.</param>
public sealed record ReportPhotoCaptureTelemetryDimensions(string Source, string Outcome);

/// <summary>What kind of failure a capture hit: the exception's type name, never its message.</summary>
public sealed record ReportPhotoCaptureFailure(string Kind)
{
    public static ReportPhotoCaptureFailure Unknown { get; } = new("Unknown");

    public static ReportPhotoCaptureFailure Classify(Exception exception) => new(exception.GetType().Name);
}
