namespace AlmeBex.ViewModels;

/// <summary>The face of a report's recording box.</summary>
public enum RecordingBoxState
{
    Pending,
    Hit,
    Miss,
    /// <summary>No recording to play.</summary>
    NoSpan,
    /// <summary>Nothing in the recording was scored.</summary>
    Zero,
}

/// <summary>Row-level rules for the report's recording boxes.</summary>
public static class ReadingRowLogic
{
    /// <summary>The pause, in seconds, that ends one spoken group.</summary>
    public const double DefaultSilenceSecs = 0.6;

    /// <summary>Score at or above which a reading counts as a hit.</summary>
    public const double HitScorePct = 80;

    public static RecordingBoxState BoxState(BookReadingRow row) =>
        row.IsReanalysing ? RecordingBoxState.Pending
        : !row.HasRecording ? RecordingBoxState.NoSpan
        : row.ScorePct <= 0 ? RecordingBoxState.Zero
        : row.ScorePct >= HitScorePct ? RecordingBoxState.Hit
        : RecordingBoxState.Miss;

    public static string BoxTooltip(BookReadingRow row, RecordingBoxState state, double pauseSecs) =>
        state is RecordingBoxState.NoSpan or RecordingBoxState.Zero
            ? $"{pauseSecs:0.#}s pause · sensitivity up/down"
            : row.ScoreText;
}
