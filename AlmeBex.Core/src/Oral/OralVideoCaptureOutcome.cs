namespace AlmeBex.Core.Oral;

/// <summary>How a request to record a situation video with the device camera ended.</summary>
public enum OralVideoCaptureOutcome
{
    /// <summary>A clip came back; its path is in the result.</summary>
    Returned,
    Cancelled,
    Error,
    /// <summary>This desktop has no camera recorder.</summary>
    UnavailableDesktop,
}
