using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>
/// One of whisper.cpp's model files.
/// </summary>
/// <param name="FileName">The file's name as it appears in the <c>whisper.cpp</c> download directory.</param>
/// <param name="ApproxSizeMb">Size on disk, for the UI's download prompt.</param>
/// <param name="IsEnglishOnly">Whether the model can only transcribe English.</param>
public sealed record WhisperModel(string FileName, int ApproxSizeMb, bool IsEnglishOnly)
{
    /// <summary>Where to fetch it from, if the user asks for the download.</summary>
    public string DownloadUrl => WhisperModels.RepositoryBaseUrl + FileName;

    /// <summary>An attempt that wrote less than this is not a model file, so it is thrown away rather than kept to poison the next start.</summary>
    public long MinimumPlausibleBytes =>
        Math.Max(1L * 1024 * 1024, (long)ApproxSizeMb * 1024 * 1024 / 2);

    /// <summary>The English-only small model.</summary>
    public static WhisperModel Smart => WhisperModels.EnglishOnly;

    /// <summary>The multilingual large model.</summary>
    public static WhisperModel Premium => WhisperModels.Multilingual;
}

/// <summary>
/// whisper.cpp's model files, which it loads on its own.
/// </summary>
public static class WhisperModels
{
    /// <summary>
    /// DownloadUrl appends FileName directly, so this prefix must keep its trailing slash.
    /// </summary>
    public const string RepositoryBaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    /// <summary>
    /// A download under half the listed size is discarded: 1081 MB gives 566,755,328 bytes here,
    /// and 466 MB gives 244,318,208 bytes for the English-only model. The 1 MiB floor only matters
    /// for sizes under 2 MB.
    /// </summary>
    public static readonly WhisperModel Multilingual = new(
        FileName: "ggml-large-v3-q5_0.bin",
        ApproxSizeMb: 1081,
        IsEnglishOnly: false);

    /// <summary>A smaller model, for when disk or memory is limited. Transcribes English only.</summary>
    public static readonly WhisperModel EnglishOnly = new(
        FileName: "ggml-small.en.bin",
        ApproxSizeMb: 466,
        IsEnglishOnly: true);
}

/// <summary>One page's canonical text, as the aligner sees it.</summary>
/// <param name="PageNumber">The server's page number.</param>
/// <param name="ReferenceText">The page's text as the server extracted it, with nothing stripped.</param>
public sealed record WholeBookPage(int PageNumber, string ReferenceText);

/// <summary>Settings for <see cref="WholeBookAligner"/>.</summary>
public sealed record WholeBookAlignerOptions
{
    /// <summary>
    /// A page counts as read only if at least this fraction of its <b>non-whitespace units</b> receive a
    /// transcript character.
    /// </summary>
    public double MinPageCoverage { get; init; } = WholeBookAligner.DefaultMinPageCoverage;

    /// <summary>How many consecutive unread pages may stand unread between two read pages before the run is cut.</summary>
    public int MaxGapPages { get; init; } = WholeBookAligner.DefaultMaxGapPages;

    /// <summary>
    /// Minimum character accuracy for a page to be read at all.
    /// </summary>
    public double MinSpanAccuracy { get; init; } = WholeBookAligner.DefaultMinSpanAccuracy;

    /// <summary>
    /// The most dynamic-programming cells one alignment may allocate. A larger recording is refused up front
    /// rather than allowed to exhaust memory.
    /// </summary>
    public long MaxMatrixCells { get; init; } = WholeBookAligner.DefaultMaxMatrixCells;

    /// <summary>
    /// Whether to detect a partially read trailing page.
    /// </summary>
    public bool DetectPartialLastPage { get; init; }

    /// <summary>
    /// Timing options for that trailing partial page.
    /// </summary>
    public PartialPageReadOptions PartialPage { get; init; } = new();
}

/// <summary>One page's outcome in a <see cref="WholeBookAlignmentResult"/>.</summary>
public sealed class WholeBookPageAlignment
{
    /// <summary>
    /// Null means "same as Alignments"; the properties fall back, so these are set only when the
    /// scored view differs.
    /// </summary>
    private readonly IReadOnlyList<CharAlignment>? scoredAlignments;
    private readonly int? scoredTranscriptEndIndex;

    /// <summary>The server's page number.</summary>
    public required int PageNumber { get; init; }

    /// <summary>
    /// What this page was actually <b>matched</b> against, position by position and parallel to
    /// <see cref="ScoredAlignments"/>.
    /// </summary>
    public required IReadOnlyList<CharAlignment> Alignments { get; init; }

    /// <summary>Non-whitespace units on the page.</summary>
    public required int ReferenceUnitCount { get; init; }

    /// <summary>
    /// The transcript span this page consumed.
    /// Meaningful only when <see cref="WasRead"/>.
    /// </summary>
    public required int TranscriptStartIndex { get; init; }

    /// <summary>
    /// Like TranscriptStartIndex, this index means something only when WasRead is true.
    /// </summary>
    public required int TranscriptEndIndex { get; init; }

    /// <summary>Fraction of the page's units that received a transcript character.</summary>
    public required double Coverage { get; init; }

    public required bool WasRead { get; init; }

    /// <summary>
    /// The trailing partial page's repaired timing, or <see langword="null"/> when no page was repaired.
    /// </summary>
    public PartialPageRead? PartialRead { get; init; }

    /// <summary>
    /// Derived from PartialRead, so the flag can never disagree with the repaired timing.
    /// </summary>
    public bool IsPartialRead => PartialRead is not null;

    /// <summary>
    /// Whether this page is an anchor.
    /// </summary>
    public required bool IsAnchor { get; init; }

    /// <summary>
    /// What <see cref="Score"/> was computed against. Identical to <see cref="Alignments"/> unless set.
    /// </summary>
    public IReadOnlyList<CharAlignment> ScoredAlignments
    {
        // Reading falls back to Alignments whenever no scored list was set at init.
        get => this.scoredAlignments ?? this.Alignments;
        init => this.scoredAlignments = value;
    }

    public int ScoredTranscriptEndIndex
    {
        // Reading falls back to TranscriptEndIndex whenever no scored end was set at init.
        get => this.scoredTranscriptEndIndex ?? this.TranscriptEndIndex;
        init => this.scoredTranscriptEndIndex = value;
    }

    /// <summary>
    /// Score of the <b>measured</b> portion.
    /// </summary>
    public ReadingScoreSummary Score { get; init; }
}

/// <summary>The assembled result.</summary>
public sealed class WholeBookAlignmentResult
{
    public required WholeBookAlignmentStatus Status { get; init; }

    /// <summary>
    /// Whether any page was read at all, i.e. whether downstream code has anything to refine.
    /// </summary>
    public bool AnyPageRead => ReadPages.Any();

    /// <summary>The read page whose partial timing was repaired, if any.</summary>
    public WholeBookPageAlignment? PartiallyReadPage => Pages.FirstOrDefault(e => e.WasRead && e.IsPartialRead);

    public required IReadOnlyList<CharAlignment> AllAlignments { get; init; }
    public required IReadOnlyList<WholeBookPageAlignment> Pages { get; init; }

    /// <summary>
    /// The cells this run actually allocated.
    /// </summary>
    public required long MatrixCells { get; init; }

    /// <summary>Pages considered read, <b>in book order</b>.</summary>
    public IEnumerable<WholeBookPageAlignment> ReadPages => Pages.Where(e => e.WasRead);

    /// <summary>The server's number of the first page read, or <see langword="null"/> if none was read.</summary>
    public int? FirstPageReadNumber => ReadPages.FirstOrDefault()?.PageNumber;
    /// <summary>
    /// These re-filter Pages on every access, and both are null exactly when AnyPageRead is false.
    /// </summary>
    public int? LastPageReadNumber => ReadPages.LastOrDefault()?.PageNumber;
}

/// <summary>
/// Whole-book forced alignment of the complete transcript against the complete reference.
/// </summary>
public static class WholeBookAligner
{
    /// <summary>
    /// The default limit on dynamic-programming cells for one alignment.
    /// </summary>
    public const long DefaultMaxMatrixCells = 16000000L;

    /// <summary>
    /// With 100 non-whitespace units, a page needs at least 20 of them to receive a transcript
    /// character before it counts as read.
    /// </summary>
    public const double DefaultMinPageCoverage = 0.2;
    /// <summary>
    /// With 1, read pages 4 and 6 around an unread page 5 stay in one run, but two unread pages
    /// between read pages cut it.
    /// </summary>
    public const int DefaultMaxGapPages = 1;

    /// <summary>
    /// Deliberately low. A page whose characters mostly fail to match can still pass this bar, so
    /// coverage does most of the filtering.
    /// </summary>
    public const double DefaultMinSpanAccuracy = 0.1;

    /// <summary>
    /// Holds one page's alignments, span and coverage while the result is still being assembled.
    /// </summary>
    private sealed record PageSpan(List<CharAlignment> Alignments, int ReferenceUnitCount, int TranscriptStart, int TranscriptEnd, double Coverage);
}
