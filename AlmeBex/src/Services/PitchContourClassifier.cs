/*
 * Turns a recorded word into Mandarin tone numbers, one for each syllable. ExtractWholeWordAsync
 * decodes the audio. Measure tracks pitch with F0Estimator, takes the span from the first voiced
 * frame to the last, splits it evenly by syllable count and classifies each part with ToneOf. The
 * accelerator calls DecodeAsync and Measure directly once the recording and reference analyses
 * agree. Outcomes of the last run live in static properties that every run overwrites.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.Oral;

namespace AlmeBex.Services;

/// <summary>
/// Measures the tones of a whole spoken word: the pitch track (autocorrelation, <see cref="F0Estimator"/>) over
/// the voiced span, cut into one equal part per syllable, each part's contour read as a tone.
/// </summary>
public static class PitchContourClassifier
{
    /// <summary>
    /// Every result and every Diagnostics that Measure builds carries this as its engine.
    /// </summary>
    public const string EngineId = "autocorrelation";

    /// <summary>The last foreground failure marked, if any.</summary>
    public static Exception? LastFailure { get; private set; }

    /// <summary>True when the last run ended without a contour.</summary>
    public static bool LastInconclusive { get; private set; }

    /// <summary>
    /// Only ExtractWholeWordAsync sets this; the accelerator's direct Measure calls don't.
    /// MarkLastInconclusiveAfterForegroundDecisionFailure reads it.
    /// </summary>
    private static bool _lastProducedContour;

    /// <summary>What one run measured and decided.</summary>
    public sealed class Diagnostics
    {
        public string? Decision { get; init; }
        public int AttemptCount { get; init; }
        public string? CommittedStage { get; init; }
        public string? DetectorProfile { get; init; }
        public string? EngineUsed { get; init; }
        public string? DetectorUsed { get; init; }
        public bool SpanSelected { get; init; }
        public string? ReferenceSourceUsed { get; init; }
        public double? ReferenceSpanSeconds { get; init; }
        public bool ReferenceSpanSelected { get; init; }
        public int PinyinWordCount { get; init; }
        public bool ReferenceContourAvailable { get; init; }
        public bool? ReferenceTextOk { get; init; }
        public int? ReferenceSyllableCount { get; init; }
        public bool RecordedTextOk { get; init; }
        public int RecordedSyllableCount { get; init; }
        public int VoicedFrames { get; init; }
        public string? ProposedShape { get; init; }
        public double? Confidence { get; init; }
        public double? LogRatio { get; init; }
        public double? DtwCost { get; init; }
        public double? RecordingSnrQuality { get; init; }
        public double? RecordingAgreementQuality { get; init; }
        public double? RecordingSpanOverlapQuality { get; init; }
        public double? RecordingEdgePenalty { get; init; }
        public double? BestCandidateTopKMargin { get; init; }
        public double? NextUncoveredSpanRms { get; init; }
        public double? FreenetRatio { get; init; }
        public int LastRejectedHighFreenetConfidentCandidates { get; init; }
        public double? OpenOnsetLeadInMs { get; init; }
        public bool? OpenOnsetContained { get; init; }
        public bool? OpenOnsetPriorSpeechIgnored { get; init; }
        public int InternalVoicedGapFrames { get; init; }
        public double InternalVoicedGapMs { get; init; }
        public bool InternalVoicedGapSurrounded { get; init; }
        public bool? RejectedConstraints { get; init; }
    }

    /// <summary>
    /// Marks the last run inconclusive when it produced no contour, or when <paramref name="failure"/> ended it.
    /// </summary>
    public static void MarkLastInconclusiveAfterForegroundDecisionFailure(Exception? failure = null)
    {
        LastFailure = failure;
        // A failure always makes the run inconclusive. Without a failure, the verdict rests on the
        // preceding ExtractWholeWordAsync, so call this after that run.
        LastInconclusive = failure is not null || !_lastProducedContour;
    }

    public static async Task<SpellingGuide.PitchContourResult?> ExtractWholeWordAsync(
        string word, Stream recording, string transcriptText, double? audioSeconds, string? referenceKey,
        CancellationToken ct, Action<Diagnostics> onFinal, ILogger logger)
    {
        var audio = await DecodeAsync(recording, ct);
        var (result, diagnostics) = Measure(word, audio, transcriptText, referenceKey);
        // This is set before onFinal runs, so a callback that marks the run inconclusive sees this
        // run's outcome.
        _lastProducedContour = result is not null;
        logger.LogDebug("Pitch contour of '{Word}' over {Seconds}s of audio: {Decision}",
            word, audioSeconds, diagnostics.Decision);
        onFinal(diagnostics);
        return result;
    }

    internal static async Task<PcmAudio> DecodeAsync(Stream recording, CancellationToken ct)
    {
        var decoder = new PcmAudioDecoder();
        // A FileStream is decoded from its path. Any other stream is first copied to a fresh
        // recording path, because only DecodeFileAsync is used.
        if (recording is FileStream file)
            return await decoder.DecodeFileAsync(file.Name, ct);
        var path = await RecordingFiles.ResolveNextPracticeRecordingPathAsync();
        try
        {
            // The using block closes the copy before decoding. The finally deletes the file even
            // when copying or decoding throws.
            await using (var copy = File.Create(path))
                await recording.CopyToAsync(copy, ct);
            return await decoder.DecodeFileAsync(path, ct);
        }
        finally
        {
            File.Delete(path);
        }
    }

    internal static (SpellingGuide.PitchContourResult? Result, Diagnostics Diagnostics) Measure(
        string word, PcmAudio audio, string transcriptText, string? referenceSource)
    {
        var syllables = SpellingGuide.SyllableCount(word);
        var frames = new F0Estimator(audio.SampleRate).Estimate(audio);
        var first = -1;
        var last = -1;
        for (var i = 0; i < frames.Count; i++)
        {
            if (!frames[i].Voiced) continue;
            if (first < 0) first = i;
            last = i;
        }
        // The span includes unvoiced frames between the first and last voiced ones. It must hold
        // three frames for each syllable, so three syllables need nine. With no voiced frame,
        // first stays -1 and nothing is selected.
        var spanSelected = first >= 0 && last - first + 1 >= syllables * 3;
        var voiced = frames.Count(f => f.Voiced);
        // Only unvoiced frames inside the span count as gaps. hopMs comes from the first two
        // frames' times and is 0 with fewer frames. DefaultIfEmpty keeps Average from throwing
        // when no frame is voiced, or none unvoiced.
        var gapFrames = spanSelected ? frames.Skip(first).Take(last - first + 1).Count(f => !f.Voiced) : 0;
        var hopMs = frames.Count > 1 ? (frames[1].TimeSec - frames[0].TimeSec) * 1000 : 0;
        var voicedEnergy = frames.Where(f => f.Voiced).Select(f => f.Energy).DefaultIfEmpty(0).Average();
        var quietEnergy = frames.Where(f => !f.Voiced).Select(f => f.Energy).DefaultIfEmpty(0).Average();

        List<int>? tones = null;
        if (syllables > 0 && spanSelected)
        {
            tones = [];
            // Parts are cut at truncated multiples of a fractional length, so every frame lands in
            // exactly one part. A 10-frame span for 3 syllables has length 3.33 and gives parts
            // 0-2, 3-5 and 6-9 from first. Only voiced frames' Hz reach ToneOf.
            var length = (last - first + 1) / (double)syllables;
            for (var s = 0; s < syllables; s++)
            {
                var from = first + (int)(s * length);
                var to = first + (int)((s + 1) * length);
                tones.Add(ToneOf(frames.Skip(from).Take(to - from).Where(f => f.Voiced).Select(f => f.Hz).ToList()));
            }
        }
        var result = tones is null ? null
            : new SpellingGuide.PitchContourResult(tones, new SpellingGuide.ToneProfile(tones), EngineId);
        // Confidence is the voiced share of the span: 20 frames with 2 unvoiced give 0.9. SNR is
        // 10·log10 of mean voiced over mean unvoiced energy, so a ratio of 100 gives 20, and it
        // stays null when either mean is 0. On a tie, ProposedShape picks the tone heard first,
        // because GroupBy keeps first-seen order and OrderByDescending is stable.
        var diagnostics = new Diagnostics
        {
            Decision = result is null ? "no_span" : "measured",
            AttemptCount = 1,
            CommittedStage = result is null ? null : PracticeFrameStage.ToneClassified,
            EngineUsed = EngineId,
            DetectorUsed = nameof(F0Estimator),
            SpanSelected = spanSelected,
            ReferenceSourceUsed = referenceSource,
            PinyinWordCount = syllables,
            RecordedTextOk = SpellingGuide.Normalize(transcriptText).Contains(SpellingGuide.Normalize(word)),
            RecordedSyllableCount = SpellingGuide.SyllableCount(transcriptText),
            VoicedFrames = voiced,
            ProposedShape = tones is { Count: > 0 }
                ? ToneCompareResult.ShapeOf(tones.GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key)
                : null,
            Confidence = spanSelected ? 1 - gapFrames / (double)(last - first + 1) : null,
            RecordingSnrQuality = voicedEnergy > 0 && quietEnergy > 0 ? 10 * Math.Log10(voicedEnergy / quietEnergy) : null,
            InternalVoicedGapFrames = gapFrames,
            InternalVoicedGapMs = gapFrames * hopMs,
            InternalVoicedGapSurrounded = gapFrames > 0,
            RejectedConstraints = false,
        };
        return (result, diagnostics);
    }

    /// <summary>
    /// A syllable's tone from its pitch (Hz) in semitones: a dip of more than one semitone below both ends is
    /// tone 3, a rise or fall of more than 1.5 semitones tone 2 or 4, else level tone 1; too few voiced frames
    /// give the neutral tone 5.
    /// </summary>
    private static int ToneOf(IReadOnlyList<double> hz)
    {
        // Fewer than three voiced readings show no shape, so the part counts as neutral.
        if (hz.Count < 3)
            return 5;
        // Semitones are measured from the first reading, so only the shape counts, not the
        // speaker's pitch level.
        var st = hz.Select(h => 12 * Math.Log2(h / hz[0])).ToList();
        // Start and end are the means of the first and last thirds, with at least one reading
        // each, and low is the middle's minimum. For 200, 190, 180, 190, 200 Hz, third is 1 and
        // start and end are 0. Low is 12·log2(0.9) ≈ -1.82, more than one semitone under both
        // ends, which gives tone 3.
        var third = Math.Max(1, st.Count / 3);
        var start = st.Take(third).Average();
        var end = st.Skip(st.Count - third).Average();
        var low = st.Skip(third).Take(Math.Max(1, st.Count - 2 * third)).Min();
        if (low < start - 1 && low < end - 1)
            return 3;
        // Only without a dip does the net change decide. A rise from 200 to 230 Hz is about 2.4
        // semitones, which gives tone 2.
        return (end - start) switch
        {
            > 1.5 => 2,
            < -1.5 => 4,
            _ => 1,
        };
    }
}

/// <summary>
/// Measures a word's tones in one pass when the recording and its reference agree on the word's syllables,
/// and proposes the session signature a measured word can be matched by.
/// </summary>
public static class PitchSessionSignatureAccelerator
{
    /// <summary>How the last run's candidates fared.</summary>
    public sealed record InconclusiveReport(
        int CandidateCount,
        int RejectedConfidentPitchHighFreenetCandidates,
        int RejectedConfidentPitchLowTrajectoryCandidates,
        int CompletedCandidateResults);

    /// <summary>True when the last run declined cleanly: the texts did not agree, so nothing was measured.</summary>
    public static bool LastSuccessfulAbstainedWithoutPublication { get; private set; }

    public static InconclusiveReport? LastInconclusiveReport { get; private set; }

    public static async Task<SpellingGuide.PitchContourResult?> ExtractIfPublicationEligibleAsync(
        string word, Stream recordingAudio, WholeTextAnalysis recordingAnalysis, string recordedText,
        double? audioSeconds, Stream referenceAudio, WholeTextAnalysis referenceAnalysis)
    {
        // The report is cleared first so an earlier run's report can't survive. Eligibility needs
        // a passed text check and a nonzero syllable count equal to the reference's. Otherwise the
        // call returns null without decoding any audio.
        LastInconclusiveReport = null;
        var eligible = recordingAnalysis.Report.TextOk
                       && recordingAnalysis.SyllableCount > 0
                       && recordingAnalysis.SyllableCount == referenceAnalysis.SyllableCount;
        LastSuccessfulAbstainedWithoutPublication = !eligible;
        if (!eligible)
            return null;
        var audio = await PitchContourClassifier.DecodeAsync(recordingAudio, CancellationToken.None);
        var (result, diagnostics) = PitchContourClassifier.Measure(word, audio, recordedText, "session");
        // A missing contour counts as one candidate. It falls under low-trajectory rejections only
        // when no voiced span was selected.
        if (result is null)
            LastInconclusiveReport = new InconclusiveReport(1, 0, diagnostics.SpanSelected ? 0 : 1, 0);
        return result;
    }

    /// <summary>The signature of a measured word: the recording's nonce and the tones heard.</summary>
    public static string? TryProposeSessionSignatureTarget(SpellingGuide.PitchContourResult contour,
        IReadOnlyList<int> toneHits, Guid recordingNonce) =>
        toneHits.Count > 0 ? $"{recordingNonce:N}:{string.Join('-', toneHits)}" : null;
}
