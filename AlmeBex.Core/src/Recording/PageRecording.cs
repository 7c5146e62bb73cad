using System.Text.Json.Serialization;

namespace AlmeBex.Core.Recording;

/// <summary>What a saved take was: one page read on its own, or a page within a whole-book reading.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PracticeRecordingRole>))]
public enum PracticeRecordingRole
{
    BookPage,
    WholeBook,
}

/// <summary>
/// One saved take of one page: its recording, the text it was scored against, how far through the
/// page's sentences it was heard, and its score.
/// </summary>
public sealed record PageRecording
{
    public Guid PageId { get; init; }
    public Guid? BookId { get; init; }
    public PracticeRecordingRole RecordingRole { get; init; }
    public string AudioPath { get; init; } = "";
    public DateTimeOffset SavedAt { get; init; }
    public string ReferenceText { get; init; } = "";
    public string Language { get; init; } = "";
    /// <summary>Scoring units of the text (characters for Chinese/Japanese, words otherwise).</summary>
    public int UnitCount { get; init; }
    public int SentenceCount { get; init; }
    /// <summary>Sentences up to and including the last one any of whose units was said.</summary>
    public int SentencesHeardThrough { get; init; }
    /// <summary>Sentences with no unit missed.</summary>
    public int SentencesHeardClear { get; init; }
    public double ScorePct { get; init; }
    public int Correct { get; init; }
    public int Expected { get; init; }

    private static readonly char[] SentenceEnds = ['。', '！', '？', '!', '?', '.', '\n'];

    /// <summary>The text cut after each sentence end (the end mark stays with its sentence); blank pieces are dropped.</summary>
    public static IReadOnlyList<string> SplitSentences(string? text)
    {
        var sentences = new List<string>();
        if (string.IsNullOrEmpty(text)) return sentences;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (Array.IndexOf(SentenceEnds, text[i]) < 0 && i < text.Length - 1) continue;
            var piece = text[start..(i + 1)];
            if (!string.IsNullOrWhiteSpace(piece)) sentences.Add(piece);
            start = i + 1;
        }
        return sentences;
    }
}
