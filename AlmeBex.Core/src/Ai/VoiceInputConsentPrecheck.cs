namespace AlmeBex.Core.Ai;

/// <summary>
/// The gate between a person tapping a microphone and anything being recorded.
/// </summary>
public static class VoiceInputConsentPrecheck
{
    /// <summary>
    /// The one thing a microphone tap leads straight into: a file has been
    /// recorded, and the next act is to turn it into a transcript.
    /// </summary>
    public const AiPurpose RecordingPurpose = AiPurpose.Transcription;

    /// <summary>
    /// Wraps an array that nothing else references, so the list cannot be changed through
    /// SharedAudioFilePurposes.
    /// </summary>
    private static readonly IReadOnlyList<AiPurpose> Shared =
        Array.AsReadOnly(new[] { AiPurpose.Transcription, AiPurpose.ParentUsage });

    /// <summary>
    /// What shares the recording's <i>file</i>, before anything about what
    /// it is for.
    /// </summary>
    public static IReadOnlyList<AiPurpose> SharedAudioFilePurposes => Shared;

    /// <summary>
    /// Asks about each purpose that shares the file, not only the one the
    /// recording was opened for.
    /// </summary>
    /// <param name="purposes">The purposes to ask about, in order.</param>
    /// <param name="gate">Asks whether everything is already shown.</param>
    /// <param name="resolver">May offer the note and resolve each purpose.</param>
    /// <param name="refusals">Remembers a refusal if one lands. Optional.</param>
    /// <param name="log">Called with a failure, when given.</param>
    /// <param name="cancellation">Stops the question without deciding either way.</param>
    public static async Task<AiConsentDecision> EnsureAsync(
        IReadOnlyList<AiPurpose> purposes,
        IAiConsentGate gate,
        IAiConsentResolver resolver,
        IAiConsentRefusalLog? refusals = null,
        Action<Exception>? log = null,
        CancellationToken cancellation = default)
    {
        // If purposes is empty, the loop never runs and this default is returned as it is.
        AiConsentDecision decision = default!;
        foreach (var purpose in purposes)
        {
            // Purposes are asked one at a time in list order, and each is awaited before the next.
            decision = await VoiceInputConsent.EnsureAsync(
                purpose, gate, resolver, refusals, log, cancellation);
            // The first refusal ends the loop, and later purposes are never asked. When all are
            // accepted, the last decision is returned.
            if (!decision.IsAllowed)
            {
                return decision;
            }
        }
        return decision;
    }
}
