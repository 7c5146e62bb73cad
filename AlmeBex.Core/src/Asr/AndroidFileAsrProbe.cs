using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeBex.Core.Asr;

/// <summary>
/// One decode test: whether a bundled clip gives back audio the recogniser can use.
/// </summary>
public sealed record PcmAudioDecodeMeasurement(
    string ClipId,
    bool Decoded,
    int SampleRate,
    int Channels,
    int Samples,
    string? Error = null)
{
    /// <summary>Length of the decoded audio, where it decoded at all.</summary>
    public double Seconds => SampleRate <= 0 ? 0 : (double)Samples / SampleRate;
}

/// <summary>
/// One engine attempt against a bundled clip: which engine ran, how the session was
/// configured, and what it said back.
/// </summary>
public sealed record AsrProbeAttempt(
    string ClipId,
    string Mechanism,
    string SessionMode,
    AsrProbeAnswer Accepted,
    string? Transcript = null,
    string? Error = null);

/// <summary>
/// What the probe collected: the recogniser's presence, the clips' decodes, the engine
/// attempts, and the device's speech-recognition state. Nullable where no probe reached
/// a verdict on that point.
/// </summary>
public sealed record AndroidFileAsrProbeInput(
    AsrProbeAnswer OnDeviceRecogniser,
    string? OnDeviceDetail,
    IReadOnlyList<PcmAudioDecodeMeasurement> Decodes,
    IReadOnlyList<AsrProbeAttempt> Attempts,
    bool? RadioOff,
    string? RadioDetail)
{
    /// <summary>Whether the microphone permission was granted; null where nothing found out.</summary>
    public bool? MicrophonePermissionGranted { get; init; }
}

/// <summary>
/// One line of the diagnosis, and whether it takes part in the verdict.
/// </summary>
public sealed record AsrProbeStep(
    string Name,
    string? ClipId,
    AsrProbeAnswer Answer,
    string Detail,
    bool InVerdict = true);

/// <summary>
/// The probe's combined, structured result: the step verdicts plus the raw
/// engine-attempt record, with the aggregate verdict and next step.
/// </summary>
public sealed record AndroidFileAsrProbeReport(
    IReadOnlyList<AsrProbeStep> Steps,
    IReadOnlyList<AsrProbeAttempt> Attempts,
    string Verdict,
    string NextStep);

/// <summary>A bundled probe clip: the audio plus what it was meant to say.</summary>
public sealed record AsrProbeClip(string Id, string Language, string SpokenText)
{
    /// <summary>
    /// The recogniser locale for this clip, derived from its Language tag.
    /// </summary>
    public string RecognizerLocale =>
        Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" :
        Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en-US" :
        Language;

    /// <summary>The asset name of the clip.</summary>
    public string ResourceName => Id + ".wav";
}

/// <summary>
/// The bundled clips and their expected transcripts.
/// </summary>
public static class AsrProbeFixtures
{
    /// <summary>
    /// English: a pangram, so every letter of the alphabet sits somewhere in it.
    /// </summary>
    public static AsrProbeClip English { get; } = new("asr-en", "en-US",
        "The quick brown fox jumps over the lazy dog.");

    /// <summary>
    /// Chinese.
    /// </summary>
    public static AsrProbeClip Chinese { get; } = new("asr-zh", "zh-CN",
        "今天天气很好，我们去公园散步吧。");

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Chinese and English; moved
    /// above them, the list would hold nulls. Chinese comes first, so anything walking this list
    /// meets it before English. Each clip's asset name is its Id plus ".wav", e.g. asr-zh.wav. Both
    /// Language tags already match the locale mapping, so RecognizerLocale gives zh-CN and en-US.
    /// </summary>
    public static IReadOnlyList<AsrProbeClip> All { get; } = [Chinese, English];
}
