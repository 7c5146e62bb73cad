namespace AlmeBex.Core;

/// <summary>App-wide display settings.</summary>
public sealed class AppSettings
{
    /// <summary>Whether the reading screen shows what speech recognition heard.</summary>
    public bool ShowTranscript { get; set; } = true;
}
