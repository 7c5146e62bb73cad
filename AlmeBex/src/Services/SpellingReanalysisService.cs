/*
 * Runs a fixed pipeline for one submission: stroke and speech classification through
 * SpellingGuide, a local download of the recording, up to two pitch-contour attempts, a tone
 * comparison, and one verdict write through the session repository. The first pitch attempt is a
 * session accelerator; the second is a whole-word extraction that runs only when the first
 * produced no contour and did not end in a clean no-match. Some outcomes are read from static
 * members of PitchSessionSignatureAccelerator and PitchContourClassifier (the Last… properties),
 * so those reads must come right after the call that sets them. Cancellation is rethrown from both
 * pitch attempts, while any other pitch failure is logged and stored as a verdict without pitch.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Text;

namespace AlmeBex.Services;

/// <summary>
/// Re-analyses an uploaded spelling submission on the device (strokes, speech
/// recognition and tone pitch) and stores the resulting verdict.
/// </summary>
public sealed class SpellingReanalysisService : ISpellingReanalysisService
{
    /// <summary>
    /// Blob storage supplies the uploaded recording twice: once to the stroke classifier and once
    /// for the local copy used for pitch.
    /// </summary>
    private readonly IBlobStorageService _blobs;
    private readonly IAsrService _asr;
    private readonly ISpellingSessionRepository _sessions;
    private readonly ILogger<SpellingReanalysisService> _logger;
    private readonly IPinyinService _pinyin;
    private readonly IAudioDecoder _decoder;

    /// <summary>
    /// The four required services are stored as given; the pinyin service and audio decoder are
    /// optional.
    /// </summary>
    public SpellingReanalysisService(
        IBlobStorageService blobs,
        IAsrService asr,
        ISpellingSessionRepository sessions,
        ILogger<SpellingReanalysisService> logger,
        IPinyinService? pinyin = null,
        IAudioDecoder? decoder = null)
    {
        _blobs = blobs;
        _asr = asr;
        _sessions = sessions;
        _logger = logger;
        // The default implementations are stateless; DI normally supplies shared
        // instances, but they are kept overridable for focused tests.
        _pinyin = pinyin ?? new OfflinePinyinService();
        _decoder = decoder ?? new PcmAudioDecoder();
    }

    /// <summary>
    /// Classifies first, then decides whether to attempt pitch at all, then compares tones and
    /// writes one verdict. Pitch results are stored, but the returned result carries only the
    /// classifier's attempt and unavailable detail.
    /// </summary>
    public async Task<SpellingReanalysisResult> AnalyzeAndStoreAsync(
        SpellingSubmission submission,
        string language,
        CancellationToken ct = default)
    {
        // A null word becomes an empty string, and surrounding spaces are dropped before the word
        // is used for classification, pitch and storage.
        var wordText = (submission.WordText ?? string.Empty).Trim();

        // The transcript read by the classifier is reused below, so speech
        // recognition runs once per submission.
        TranscriptResult? transcript = null;
        double? transcriptAudioSeconds = null;
        // Filled only through the callback passed to ClassifyStrokesAsync; while it stays null or
        // has blank text, both pitch branches below are skipped.
        SpellingGuide.PronunciationTranscript? preAnalysedTranscript = null;
        // The language is passed twice, for two separate parameters. The callback's argument is
        // named with a single underscore and is saved into preAnalysedTranscript.
        var guide = await SpellingGuide.ClassifyStrokesAsync(
            _blobs, _asr, submission.BlobPath, language,
            simplifiedWord: wordText, language, _logger, _pinyin, _decoder, _ =>
            {
                preAnalysedTranscript = _;
            }, ct);
        // Without an attempt, the transcript and its audio length stay null, and the tone
        // comparison gets no duration.
        if (guide.Attempt is not null)
        {
            transcript = guide.Attempt.Transcript;
            transcriptAudioSeconds = guide.Attempt.AudioSeconds;
        }
        var toneSequence = submission.ToneSequence;

        // Pitch is extracted from a local copy of the recording, only for a
        // submission with a classified attempt.
        SpellingGuide.PitchContourResult? pitchContour = null;
        string? recordingPathForPitch = null;
        // The recording is copied to a new practice recording path only when an attempt exists, so
        // recordingPathForPitch is non-null exactly in that case.
        if (guide.Attempt is not null)
        {
            recordingPathForPitch = await RecordingFiles.ResolveNextPracticeRecordingPathAsync();
            // The using is scoped to this block, so the file is closed once the download finishes
            // and before it is reopened as audio below.
            using var recordingStream = File.Create(recordingPathForPitch);
            await _blobs.DownloadAsync(
                submission.BlobPath, recordingStream, ct);
        }
        // Set only in the finally of the whole-word fallback; every other path stores false.
        var pitchInconclusive = false;
        // A clean, complete no-match from the session accelerator: no diagnostic is
        // stamped and no manual fallback runs for it.
        var sessionAcceleratorNoMatch = false;
        // Gate for the accelerator: a classified attempt, at least one verdict, a local recording
        // and a non-blank pre-analysed transcript.
        if (guide.Attempt is not null &&
            guide.Verdicts is { Count: > 0 } verdicts &&
            pitchContour is null &&
            recordingPathForPitch is not null &&
            !string.IsNullOrWhiteSpace(preAnalysedTranscript?.Text))
        {
            // The verdicts decide whether any per-stroke evidence justifies extracting pitch; the
            // same evaluation is repeated for the fallback below.
            var acceleratorEvaluation =
                PitchSessionSignatureEvidenceEvaluation.Evaluate(verdicts);
            if (acceleratorEvaluation.ShouldExtractPitch)
            {
                try
                {
                    var referenceTextReport =
                        PitchReferenceTextReportFactory.FromPreAnalysedTranscript(
                            wordText, preAnalysedTranscript!);
                    // Two streams are opened on the same downloaded copy, one passed as the
                    // recording and one as the reference; both are disposed when the try block
                    // ends.
                    await using var recordingAudio =
                        await AudioFile.OpenLowMemoryStreamAsync(recordingPathForPitch);
                    await using var referenceAudio =
                        await AudioFile.OpenLowMemoryStreamAsync(recordingPathForPitch);
                    var recordingAnalysis = await _pinyin.AnalyseWholeAsync(
                        preAnalysedTranscript!.Normalized,
                        referenceTextReport.Report,
                        RecordedTranscriptText: preAnalysedTranscript.Text);
                    // The reference text comes from the submission's sentence snapshot for this
                    // word, not from what was heard.
                    var referenceText = StrokeGuideClassifier.ExemplarTextFromSentenceSnapshot(
                        submission.SentenceSnapshot, wordText);
                    var referenceAnalysis = await _pinyin.AnalyseWholeAsync(
                        referenceText.Normalized,
                        referenceText.Report,
                        RecordedTranscriptText: referenceText.Text);
                    // A null return means no contour was published; the static flag read next
                    // tells a clean abstention apart from an inconclusive result.
                    pitchContour = await PitchSessionSignatureAccelerator
                        .ExtractIfPublicationEligibleAsync(
                            wordText, recordingAudio, recordingAnalysis,
                            preAnalysedTranscript.Text!, transcriptAudioSeconds,
                            referenceAudio, referenceAnalysis);
                    // True only for a null contour with the accelerator's last-abstained flag set;
                    // such a submission skips both the warning below and the manual fallback.
                    sessionAcceleratorNoMatch =
                        pitchContour is null &&
                        PitchSessionSignatureAccelerator.LastSuccessfulAbstainedWithoutPublication;
                    if (pitchContour is null)
                    {
                        PitchContourClassifier.MarkLastInconclusiveAfterForegroundDecisionFailure();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates instead of being stored as a verdict without pitch.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure leaves pitchContour null and sessionAcceleratorNoMatch
                    // false, so the manual fallback can still run.
                    _logger.LogError(ex,
                        "Session pitch accelerator failed for spelling word '{Word}'; " +
                        "storing a classified-without-pitch verdict",
                        wordText);
                    PitchContourClassifier.MarkLastInconclusiveAfterForegroundDecisionFailure(ex);
                }
                // Reached after an inconclusive result or a failure. Counts fall back to zero when
                // the accelerator left no report.
                if (pitchContour is null && !sessionAcceleratorNoMatch)
                {
                    var report = PitchSessionSignatureAccelerator.LastInconclusiveReport;
                    _logger.LogWarning(
                        "Session pitch accelerator did not materialize a confident candidate for " +
                        "spelling word '{Word}' after {CandidateCount} candidate attempts; rejected " +
                        "{RejectedHighFreenet} high-Freenet and {RejectedLowTrajectory} low-trajectory " +
                        "candidates, with {CompletedCandidateResults} completed candidate results.",
                        wordText,
                        report?.CandidateCount ?? 0,
                        report?.RejectedConfidentPitchHighFreenetCandidates ?? 0,
                        report?.RejectedConfidentPitchLowTrajectoryCandidates ?? 0,
                        report?.CompletedCandidateResults ?? 0);
                }
            }
        }

        // Same gate as the accelerator, so this runs when the accelerator was not tried or gave no
        // contour, for example when ShouldExtractPitch was false there.
        if (guide.Attempt is not null &&
            guide.Verdicts is { Count: > 0 } remainingVerdicts &&
            pitchContour is null &&
            recordingPathForPitch is not null &&
            !string.IsNullOrWhiteSpace(preAnalysedTranscript?.Text))
        {
            var evaluation =
                PitchSessionSignatureEvidenceEvaluation.Evaluate(remainingVerdicts);
            // Checked first, so a clean accelerator no-match is skipped even when the evidence
            // would call for extraction.
            if (sessionAcceleratorNoMatch)
            {
                _logger.LogInformation(
                    "Skipping manual pitch fallback for spelling word '{Word}': clean " +
                    "session accelerator reached a named exact/prefix/connected/none no-match.",
                    wordText);
            }
            else if (!evaluation.ShouldExtractPitch)
            {
                _logger.LogInformation(
                    "Skipping pitch extraction for spelling word '{Word}': no per-stroke " +
                    "inconclusive evidence to justify an extra child recording of the whole word",
                    wordText);
            }
            else
            {
                // Set only by the completion callback, so it stays null if extraction throws
                // before reporting.
                PitchContourClassifier.Diagnostics? pitchDiagnostics = null;
                try
                {
                    await using var recordingAudio =
                        await AudioFile.OpenLowMemoryStreamAsync(recordingPathForPitch);
                    // Extracts a contour for the whole word from the local copy, using the heard
                    // transcript text and its audio length. The blob path is passed along with the
                    // audio.
                    pitchContour = await PitchContourClassifier.ExtractWholeWordAsync(
                        wordText,
                        recordingAudio,
                        preAnalysedTranscript!.Text!,
                        transcriptAudioSeconds,
                        submission.BlobPath,
                        ct,
                        final =>
                        {
                            // Captured here so the finally block can read the final diagnostics
                            // whether or not extraction later throws.
                            pitchDiagnostics = final;
                            _logger.LogInformation(
                                "Pitch contour finished for spelling word '{Word}'. " +
                                "Decision={Decision}, AttemptCount={AttemptCount}, " +
                                "CommittedStage={CommittedStage}, DetectorProfile={DetectorProfile}, " +
                                "EngineUsed={EngineUsed}, DetectorUsed={DetectorUsed}, " +
                                "SpanSelected={SpanSelected}, ReferenceSourceUsed={ReferenceSourceUsed}, " +
                                "ReferenceSpanSeconds={ReferenceSpanSeconds}, " +
                                "ReferenceSpanSelected={ReferenceSpanSelected}, " +
                                "PinyinWordCount={PinyinWordCount}, ReferenceContourAvailable={ReferenceContourAvailable}, " +
                                "ReferenceTextOk={ReferenceTextOk}, ReferenceSyllableCount={ReferenceSyllableCount}, " +
                                "RecordedTextOk={RecordedTextOk}, RecordedSyllableCount={RecordedSyllableCount}, " +
                                "VoicedFrames={VoicedFrames}, ProposedShape={ProposedShape}, Confidence={Confidence}, " +
                                "StretchLogRatio={StretchLogRatio}, DtwCost={DtwCost}, " +
                                "Snr={Snr}, Agreement={Agreement}, SpanOverlap={SpanOverlap}, EdgeFraction={EdgeFraction}, " +
                                "TopKMargin={TopKMargin}, NextUncoveredSpanRms={NextUncoveredSpanRms}, " +
                                "FreenetRatio={FreenetRatio}, RejectedHighFreenetCandidates={RejectedHighFreenetCandidates}, " +
                                "OpenOnsetLeadInMs={OpenOnsetLeadInMs}, OpenOnsetContained={OpenOnsetContained}, " +
                                "OpenOnsetPriorSpeechIgnored={OpenOnsetPriorSpeechIgnored}, " +
                                "InternalGapFrames={InternalGapFrames}, InternalGapMs={InternalGapMs}, " +
                                "InternalGapSurrounded={InternalGapSurrounded}, "
                                , wordText,
                                final.Decision, final.AttemptCount, final.CommittedStage,
                                final.DetectorProfile, final.EngineUsed, final.DetectorUsed,
                                final.SpanSelected, final.ReferenceSourceUsed,
                                final.ReferenceSpanSeconds, final.ReferenceSpanSelected,
                                final.PinyinWordCount, final.ReferenceContourAvailable,
                                final.ReferenceTextOk, final.ReferenceSyllableCount,
                                final.RecordedTextOk, final.RecordedSyllableCount,
                                final.VoicedFrames, final.ProposedShape, final.Confidence,
                                final.LogRatio, final.DtwCost,
                                final.RecordingSnrQuality, final.RecordingAgreementQuality,
                                final.RecordingSpanOverlapQuality, final.RecordingEdgePenalty,
                                final.BestCandidateTopKMargin, final.NextUncoveredSpanRms,
                                final.FreenetRatio, final.LastRejectedHighFreenetConfidentCandidates,
                                final.OpenOnsetLeadInMs, final.OpenOnsetContained,
                                final.OpenOnsetPriorSpeechIgnored, final.InternalVoicedGapFrames,
                                final.InternalVoicedGapMs, final.InternalVoicedGapSurrounded
                                );
                        },
                        _logger);
                    PitchContourClassifier.MarkLastInconclusiveAfterForegroundDecisionFailure();
                }
                catch (OperationCanceledException)
                {
                    // Rethrown like the accelerator's cancellation; the finally still runs, but no
                    // verdict is written.
                    throw;
                }
                catch (Exception ex)
                {
                    // The failure is logged and the contour stays null, so the stored verdict has
                    // no pitch.
                    _logger.LogError(ex,
                        "Pitch-contour extraction failed for spelling word '{Word}'; " +
                        "storing a classified-without-pitch verdict",
                        wordText);
                    PitchContourClassifier.MarkLastInconclusiveAfterForegroundDecisionFailure(ex);
                }
                finally
                {
                    // True only when diagnostics arrived with SpanSelected false and
                    // RejectedConstraints holding either boolean; with no diagnostics it stays
                    // false.
                    pitchInconclusive = pitchDiagnostics is
                        {
                            RejectedConstraints: true or false,
                            SpanSelected: false
                        };
                }
            }
        }

        // With no contour, the hits and profile tones are passed as null, and the comparison
        // relies on the tone sequence and audio length.
        var toneCompare = ToneCompareResult.Evaluate(toneSequence, transcriptAudioSeconds,
            pitchContour?.DominantHitsById, pitchContour?.Profile?.Tones);

        var pitchClassification = ClassifyPitch(pitchContour, toneCompare);
        // Tone hits are stored only when the pitch stage is ToneClassified; any other stage stores
        // null hits.
        var persistedToneHits = pitchContour is not null && pitchClassification.Stage == PracticeFrameStage.ToneClassified
            ? pitchContour.DominantHitsById
            : null;

        // A session signature is proposed only under the same ToneClassified condition, keyed by
        // the submission id.
        var sessionSignature = pitchContour is not null &&
                               persistedToneHits is not null &&
                               pitchClassification.Stage == PracticeFrameStage.ToneClassified
            ? PitchSessionSignatureAccelerator.TryProposeSessionSignatureTarget(
                pitchContour, persistedToneHits, submission.Id)
            : null;

        // The stroke stage is stored as Classified only when PracticeFrameStage reports it;
        // otherwise it is stored as null.
        await _sessions.WriteHardeningVerdictAsync(
            submission.SessionId, wordText, language, transcript,
            classifierVersion: StrokeGuideClassifier.ClassifierVersion,
            unavailableDetail: guide.UnavailableDetail,
            stage: PracticeFrameStage.Has(PracticeFrameStage.Classified)
                       ? PracticeFrameStage.Classified
                       : null,
            strokeReferenceVersion: PracticeFrameStage.StrokeReferenceVersion,
            dominantHitsById: persistedToneHits,
            dominantShape: toneCompare.DominantShape,
            pitchVerdict: pitchClassification.Verdict,
            pitchStage: pitchClassification.Stage,
            pitchInconclusive: pitchInconclusive,
            sessionSignature: sessionSignature,
            sessionSignatureSource: PitchSessionSignatureImportAuthorization.SourceWordResult,
            ct: ct);

        // Built only from the classifier's attempt and unavailable detail; the pitch outcome
        // reaches the caller only through the stored verdict.
        return SpellingReanalysisResult.From(guide.Attempt, guide.UnavailableDetail);
    }

    /// <summary>
    /// Maps the tone contour and the tone comparison onto a pitch verdict and stage.
    /// </summary>
    private static (PitchContourVerdict Verdict, string Stage) ClassifyPitch(
        SpellingGuide.PitchContourResult? contour,
        ToneCompareResult toneCompare)
    {
        // With a measured profile, the measured tone hits decide the stage: only a
        // hit on one of the word's expected tones counts as tone-classified.
        if (contour?.Profile is not null &&
            contour.DominantHitsById is not null &&
            toneCompare.Verdict is not ToneCompareVerdict.Miss
                and not ToneCompareVerdict.Unsupported
                and not ToneCompareVerdict.Unavailable and not ToneCompareVerdict.NoAudio)
        {
            // Example: if the expected tones are A and B and the hits contain B, the stage is
            // ToneClassified. If the hits contain neither, the stage is the heard stage for
            // "pitch_measured". Both cases give the Misspelled verdict.
            var expected = toneCompare.ExpectedTones;
            return expected is not null && expected.Any(contour.DominantHitsById.Contains)
                ? (PitchContourVerdict.Misspelled, PracticeFrameStage.ToneClassified)
                : (PitchContourVerdict.Misspelled, HeardStageFor("pitch_measured"));
        }

        // Reached without a measured profile or hits, or when the comparison missed or had no
        // usable result. Pass gives ToneClassified, PartialPass and either Miss arm give a heard
        // stage from the comparison source, and the rest is chosen by source: "not_mandarin" and
        // "frame_unavailable" give FrameUnavailable, and anything else gives NoAudio with a stage
        // from WordOutcomeFrameStage.
        return toneCompare.Verdict switch
        {
            ToneCompareVerdict.Pass => (PitchContourVerdict.Misspelled, PracticeFrameStage.ToneClassified),
            ToneCompareVerdict.PartialPass => (PitchContourVerdict.Misspelled, HeardStageFor(toneCompare.Source)),

            ToneCompareVerdict.Miss when contour?.EngineUsed == PitchContourClassifier.EngineId =>
                (PitchContourVerdict.Mismatch, HeardStageFor(toneCompare.Source)),

            ToneCompareVerdict.Miss =>
                (PitchContourVerdict.Mismatch, HeardStageFor(toneCompare.Source)),

            _ => toneCompare.Source == "not_mandarin"
                ? (PitchContourVerdict.Unsupported, PracticeFrameStage.FrameUnavailable)
                : toneCompare.Source == "frame_unavailable"
                    ? (PitchContourVerdict.Unavailable, PracticeFrameStage.FrameUnavailable)
                    : (PitchContourVerdict.NoAudio, WordOutcomeFrameStage.For(toneCompare)),
        };
    }

    /// <summary>
    /// The Heard stage with a support detail taken from the tone-compare source.
    /// </summary>
    private static string HeardStageFor(string source)
    {
        // Four named sources map to a typed stage. For example, "compare_timed_out" becomes
        // Type("timed_out"), while any other source, such as "pitch_measured", becomes Heard with
        // that source as its detail.
        return source switch
        {
            "foreign" => PracticeFrameStage.Type("Foreign"),
            "no_pinyin" => PracticeFrameStage.Type("NoPinyin"),
            "compare_failed" => PracticeFrameStage.Type("Failed"),
            "compare_timed_out" => PracticeFrameStage.Type("timed_out"),
            _ => PracticeFrameStage.Heard(source),
        };
    }
}
