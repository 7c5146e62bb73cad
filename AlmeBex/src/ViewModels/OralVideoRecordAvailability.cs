namespace AlmeBex.ViewModels;

/// <summary>Whether a video of the talk can be recorded here.</summary>
public enum OralVideoRecordAvailability
{
    Available,
    DesktopWithoutCamera,
    UnavailableOnThisDevice,
}
