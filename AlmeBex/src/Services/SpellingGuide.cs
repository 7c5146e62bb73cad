using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Services;

/// <summary>
/// Checks a spelling word's spoken recording: transcribes it and marks, character by character ("stroke" by
/// stroke), whether the word was heard.
/// </summary>
public static class SpellingGuide
{
    /// <summary>The transcript as heard, and compacted (no spaces or punctuation) for matching.</summary>
    public sealed record PronunciationTranscript(string? Text, string Normalized);

    /// <summary>A transcribed recording: the transcript, its length, and how much of the word it holds.</summary>
    public sealed record ClassifiedAttempt(TranscriptResult Transcript, double? AudioSeconds, bool Heard, double HeardShare);

    /// <summary>One character of the word and whether the transcript holds it.</summary>
    public sealed record StrokeVerdict(char Character, bool Heard);

    /// <summary>The classification: an attempt and its verdicts, or why there is none.</summary>
    public sealed record Guide(ClassifiedAttempt? Attempt, IReadOnlyList<StrokeVerdict>? Verdicts, string? UnavailableDetail);

    /// <summary>The tones measured syllable by syllable.</summary>
    public sealed record ToneProfile(IReadOnlyList<int> Tones);

    /// <summary>A measured pitch contour: the tone (1-5) heard on each syllable, and the engine that measured it.</summary>
    public sealed record PitchContourResult(IReadOnlyList<int> DominantHitsById, ToneProfile? Profile, string EngineUsed);

    public static async Task<Guide> ClassifyStrokesAsync(
        IBlobStorageService blobs, IAsrService asr, string? objectKey, string language, string simplifiedWord,
        string transcriptLanguage, ILogger logger, IPinyinService pinyin, IAudioDecoder decoder,
        Action<PronunciationTranscript> onTranscript, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(objectKey))
            return new Guide(null, null, "no_recording");
        if (!asr.IsProcessingAvailable)
            return new Guide(null, null, "asr_unavailable");
        var path = await RecordingFiles.ResolveNextPracticeRecordingPathAsync();
        try
        {
            await using (var file = File.Create(path))
                await blobs.DownloadAsync(objectKey, file, ct);
            var audio = await decoder.DecodeFileAsync(path, ct);
            double? seconds = audio.SampleRate > 0 ? (double)audio.Samples.Length / audio.SampleRate : null;
            var transcript = await asr.TranscribeAsync(path, transcriptLanguage, ct);
            var heardText = Normalize(transcript.Text);
            onTranscript(new PronunciationTranscript(transcript.Text, heardText));
            var verdicts = Normalize(simplifiedWord).Select(c => new StrokeVerdict(c, heardText.Contains(c))).ToList();
            var share = verdicts.Count == 0 ? 0 : verdicts.Count(v => v.Heard) / (double)verdicts.Count;
            logger.LogInformation("Spelling word '{Word}' ({Language}): {Heard}/{Total} characters heard",
                simplifiedWord, language, verdicts.Count(v => v.Heard), verdicts.Count);
            return new Guide(new ClassifiedAttempt(transcript, seconds,
                verdicts.Count > 0 && heardText.Contains(Normalize(simplifiedWord), StringComparison.OrdinalIgnoreCase), share),
                verdicts, null);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>The text without whitespace or punctuation.</summary>
    public static string Normalize(string? text) =>
        new((text ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray());

    /// <summary>How many Han characters (one syllable each) the text holds.</summary>
    public static int SyllableCount(string? text) => (text ?? "").Count(TokenizationProfile.Hanzi.IsToken);
}

/// <summary>Where practice recordings are kept while they are analysed.</summary>
public static class RecordingFiles
{
    /// <summary>A fresh file path in the practice-recordings folder (the folder is created).</summary>
    public static Task<string> ResolveNextPracticeRecordingPathAsync()
    {
        var folder = Path.Combine(Path.GetTempPath(), "AlmeBex", "practice");
        Directory.CreateDirectory(folder);
        return Task.FromResult(Path.Combine(folder, $"{Guid.NewGuid():N}.wav"));
    }
}

public static class AudioFile
{
    /// <summary>Opens a recording for one sequential read with a small buffer.</summary>
    public static Task<Stream> OpenLowMemoryStreamAsync(string path) =>
        Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
            FileOptions.Asynchronous | FileOptions.SequentialScan));
}

/// <summary>What a text says about a word for pitch work: whether it holds the word, and its syllable count.</summary>
public sealed record PitchTextReport(string Word, string Text, bool TextOk, int SyllableCount);

/// <summary>A text prepared for pitch work.</summary>
public sealed record PitchText(string? Text, string Normalized, PitchTextReport Report);

/// <summary>The whole-text reading of a recording's or a reference's text.</summary>
public sealed record WholeTextAnalysis(string Normalized, PitchTextReport Report, string? RecordedText, int SyllableCount);

public static class PitchReferenceTextReportFactory
{
    public static PitchText FromPreAnalysedTranscript(string word, SpellingGuide.PronunciationTranscript transcript) =>
        new(transcript.Text, transcript.Normalized, new PitchTextReport(word, transcript.Normalized,
            transcript.Normalized.Contains(SpellingGuide.Normalize(word)), SpellingGuide.SyllableCount(transcript.Normalized)));
}

public static class PinyinWholeAnalysis
{
    /// <summary>Reads a whole text for pitch work: its syllables are its Han characters.</summary>
    public static Task<WholeTextAnalysis> AnalyseWholeAsync(this IPinyinService pinyin, string normalized,
        PitchTextReport report, string? RecordedTranscriptText = null) =>
        Task.FromResult(new WholeTextAnalysis(normalized, report, RecordedTranscriptText, SpellingGuide.SyllableCount(normalized)));
}

public static class StrokeGuideClassifier
{
    public const string ClassifierVersion = "transcript-characters-1";

    /// <summary>The exemplar a word is compared against: its sentence when one was kept, else the word.</summary>
    public static PitchText ExemplarTextFromSentenceSnapshot(string? sentenceSnapshot, string word)
    {
        var text = string.IsNullOrWhiteSpace(sentenceSnapshot) ? word : sentenceSnapshot;
        var normalized = SpellingGuide.Normalize(text);
        return new PitchText(text, normalized, new PitchTextReport(word, normalized,
            normalized.Contains(SpellingGuide.Normalize(word)), SpellingGuide.SyllableCount(normalized)));
    }
}

/// <summary>Whether the stroke verdicts leave something a pitch check can settle.</summary>
public sealed record PitchSessionSignatureEvidenceEvaluation(bool ShouldExtractPitch)
{
    /// <summary>Pitch is worth measuring when some character was not heard.</summary>
    public static PitchSessionSignatureEvidenceEvaluation Evaluate(IReadOnlyList<SpellingGuide.StrokeVerdict> verdicts) =>
        new(verdicts.Any(v => !v.Heard));
}

public static class PitchSessionSignatureImportAuthorization
{
    /// <summary>A session signature proposed from a word's own result.</summary>
    public const string SourceWordResult = "word_result";
}

public static class SpellingSubmissionSnapshots
{
    extension(SpellingSubmission submission)
    {
        /// <summary>The word's tone digits; the submission row keeps none, so null.</summary>
        public string? ToneSequence => null;

        /// <summary>The sentence the word was given in; the submission row keeps none, so null.</summary>
        public string? SentenceSnapshot => null;
    }
}
