namespace AlmeBex.ViewModels;

/// <summary>Where the listening quiz takes its voice from.</summary>
public enum ListeningVoiceSource
{
    OnDevice,
    CloudQuality,
}
