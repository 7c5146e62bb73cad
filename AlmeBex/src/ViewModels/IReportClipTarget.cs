namespace AlmeBex.ViewModels;

/// <summary>A stretch of a report's recording that plays on a tap: a cell or a group of cells.</summary>
public interface IReportClipTarget
{
    /// <summary>Start in seconds; null when the stretch has no audio.</summary>
    double? ClipStart { get; }

    double? ClipEnd { get; }

    bool IsPlayingWord { get; set; }
}
