/*
 * Options and state for spotting the end of a spoken turn: three silence and length limits, plus
 * timestamps and flags for the latest blank and non-blank transcripts and whether speech was
 * heard.
 */
namespace AlmeBex.Core.Voice;

public sealed class TurnEndOptions
{
    public TimeSpan LeadInSilence { get; init; }

    public TimeSpan TrailingSilence { get; init; }

    public TimeSpan MaxTurn { get; init; }
}

public sealed class TurnEndDetector
{
    private readonly TurnEndOptions options;
    private DateTimeOffset lastIdentifiableNonBlank;
    private DateTimeOffset lastNonBlankTranscript;
    private string? lastBlankTranscript;
    private bool lastTranscriptWasBlank;
    private bool hasTranscriptUpdate;

    public TurnEndDetector(TurnEndOptions? options = null)
    {
        // With no options given, a fresh instance is used, and since its init-only properties are
        // unset, all three limits are TimeSpan.Zero.
        this.options = options ?? new TurnEndOptions();
    }

    public bool HeardSpeech { get; private set; }
}
