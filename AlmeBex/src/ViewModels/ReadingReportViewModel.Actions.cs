using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.Models;

namespace AlmeBex.ViewModels;

/// <summary>The report's header, its PDFs and archive, and the word-cell actions.</summary>
public partial class ReadingReportViewModel
{
    /// <summary>The widest line, in characters, a report PDF sets before wrapping.</summary>
    private const int PdfLineWidth = 80;

    public string ReportTitle => "Reading report";

    /// <summary>When the newest reading shown was read.</summary>
    public string ReportedDateLabel => Readings.FirstOrDefault()?.DateDisplay ?? "";

    public string ReportReaderSummary => _request?.ReaderName ?? "";

    public string WordsLabel => $"{Readings.Sum(r => r.Analysis?.WordsExpected ?? 0)} words";

    /// <summary>The layout picker's label, kept in step with <see cref="LayoutIndex"/>.</summary>
    public string? SelectedLayout
    {
        get => LayoutIndex >= 0 && LayoutIndex < LayoutOptions.Count ? LayoutOptions[LayoutIndex] : null;
        set
        {
            var index = value is null ? -1 : LayoutOptions.ToList().IndexOf(value);
            if (index >= 0) LayoutIndex = index;
        }
    }

    /// <summary>The report section Copy section copies: the marked words of every reading shown.</summary>
    public ReportSection ActiveReportSection { get; } = new("Words", "words");

    /// <summary>The report key: what the marks on a reading report mean.</summary>
    public Uri TextKeyReferenceFileUrl => new(Path.Combine(AppContext.BaseDirectory, "Assets", TextKeyReferenceSuggestedFileName));

    public string TextKeyReferenceSuggestedFileName => "ReportKey.txt";

    public IReadOnlyList<string> TextKeyReferenceFileTypeChoices { get; } = [".txt"];

    /// <summary>Raised when a reading's recording is opened in the recording editor.</summary>
    public event EventHandler<RecordingEditRequest>? EditRequested;

    /// <summary>One reading's report as a PDF: the book, when and who, the score and the words as marked.</summary>
    public Task<byte[]> RenderRecordingPdfAsync(BookReadingRow row) =>
        _printer.PrintAsync(0, row.BookTitle, PdfLines(row), CancellationToken.None);

    /// <summary>The whole report as a PDF: every reading shown, one after another.</summary>
    public Task<byte[]> RenderReportPdfAsync() =>
        _printer.PrintAsync(0, $"{Title} · {ReportTitle}",
            [SummaryText, .. Readings.SelectMany(row => PdfLines(row).Prepend("").Prepend(row.BookTitle))], CancellationToken.None);

    private static List<string> PdfLines(BookReadingRow row)
    {
        var lines = new List<string> { $"{row.DateDisplay} · {row.ReaderName}", $"Score: {row.ScoreText}", row.WordsSummaryText };
        if (row.HasPartialRead) lines.Add(row.PartialReadText);
        lines.Add("");
        var width = row.TranscriptUsesCharacterScript ? PdfLineWidth / 2 : PdfLineWidth;
        var words = row.Words;
        while (words.Length > width)
        {
            var cut = row.TranscriptUsesCharacterScript ? width : words.LastIndexOf(' ', width) is > 0 and var space ? space : width;
            lines.Add(words[..cut]);
            words = words[cut..].TrimStart();
        }
        lines.Add(words);
        lines.Add("[missed]  read→said  +added");
        return lines;
    }

    /// <summary>
    /// The reading as one archive: its report PDF, its recording and its session and analysis as
    /// JSON.
    /// </summary>
    public async Task<byte[]> BuildReadingArchiveAsync(BookReadingRow row)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            var pdf = await RenderRecordingPdfAsync(row);
            await using (var entry = zip.CreateEntry("report.pdf").Open())
                await entry.WriteAsync(pdf);
            await using (var entry = zip.CreateEntry("reading.json").Open())
                await JsonSerializer.SerializeAsync(entry, new { row.Session, row.Analysis, row.ReaderName, row.BookTitle });
            if (row.Session.RecordingBlobPath is { } blob)
            {
                await using var audio = await _blobs.DownloadAsync(blob);
                await using var entry = zip.CreateEntry("recording" + Path.GetExtension(blob)).Open();
                await audio.CopyToAsync(entry);
            }
        }
        return output.ToArray();
    }

    /// <summary>Opens the reading's recording in the recording editor.</summary>
    public void EditRow(BookReadingRow row) =>
        EditRequested?.Invoke(this, new RecordingEditRequest(row.SessionId, row.BookTitle, row.Language));

    /// <summary>A reading with no recording has nothing to edit: says so.</summary>
    public void PublishSyntheticInspectionFiled() =>
        StatusMessage = "This reading has no recording to edit.";

    /// <summary>Speaks the cell's, sentence's or reading's reference text in the book's language.</summary>
    public Task HearReferenceText(ReportCellVm cell) =>
        _wordSpeaker.SpeakAsync(cell.ReferenceText ?? "", _bookLanguage);

    /// <summary>
    /// A tap turns the tapped word's mark to correct or back; with Shift held, every marked word
    /// of its card turns together.
    /// </summary>
    [RelayCommand]
    private Task ToggleGroup((ReportCellVm Cell, bool ShiftHeld) tap)
    {
        var row = Readings.FirstOrDefault(r => r.Cells.Contains(tap.Cell));
        if (row is null || tap.Cell is not InlineUnitVm cell) return Task.CompletedTask;
        var group = tap.ShiftHeld ? row.CellGroups.FirstOrDefault(g => g.Cells.Contains(cell))?.Cells.ToList() ?? [cell] : [cell];
        ToggleMarks(row, group.Select(c => c.Unit.ReferenceIndex));
        return Task.CompletedTask;
    }

    /// <summary>
    /// A reference word turns its mark to correct or back; with Shift held its whole sentence does,
    /// as does a tapped sentence or, Shift-tapped, a reading's whole reference text.
    /// </summary>
    [RelayCommand]
    private Task ToggleReferenceGroup((ReportCellVm Cell, bool ShiftHeld) tap)
    {
        var row = tap.Cell as BookReadingRow
            ?? Readings.FirstOrDefault(r => r.Cells.Contains(tap.Cell) || r.Sentences.Any(s => s.Text == tap.Cell.Text));
        if (row is null) return Task.CompletedTask;
        var units = tap.Cell switch
        {
            BookReadingRow => row.Cells.Select(c => c.Unit.ReferenceIndex),
            InlineUnitVm cell when !tap.ShiftHeld => [cell.Unit.ReferenceIndex],
            InlineUnitVm cell => SentenceUnits(row, row.Sentences.FirstOrDefault(s => s.Text.Contains(cell.ReferenceText ?? "\0"))),
            _ => SentenceUnits(row, tap.Cell),
        };
        ToggleMarks(row, units);
        return Task.CompletedTask;
    }

    /// <summary>The reference indexes of the words of <paramref name="sentence"/>, found in order through the row's words.</summary>
    private IEnumerable<int> SentenceUnits(BookReadingRow row, ReportCellVm? sentence)
    {
        if (sentence is null) return [];
        var before = row.Sentences.TakeWhile(s => !ReferenceEquals(s, sentence) && s.Text != sentence.Text)
            .Sum(s => ReadingUnits(s.Text));
        return row.Cells.Where(c => c.Unit.ReferenceIndex >= before && c.Unit.ReferenceIndex < before + ReadingUnits(sentence.Text))
            .Select(c => c.Unit.ReferenceIndex);
    }

    private int ReadingUnits(string text) =>
        AlmeBex.Core.Reading.ReadingScoreCalculator.CalculateAnalyzed(text, "", _bookLanguage).Alignment.Count;

    /// <summary>Turns the marked words among <paramref name="units"/> to correct, or back when all already are.</summary>
    private static void ToggleMarks(BookReadingRow row, IEnumerable<int> units)
    {
        var set = units.ToHashSet();
        var rows = row.MarkReview?.Rows.Where(r => set.Contains(r.ReferenceIndex)).ToList() ?? [];
        var correct = rows.Any(r => !r.IsCorrected);
        foreach (var mark in rows) mark.IsCorrected = correct;
    }

    /// <summary>Copies the section's listing as TSV: one line a marked word of every reading shown.</summary>
    [RelayCommand]
    private void CopyReportText(string basis)
    {
        var lines = new List<string> { $"{HeaderTitle}\t{ActiveReportSection.Title}" };
        foreach (var row in Readings)
            lines.AddRange(row.MarkReview?.Rows.Select(m => $"{row.DateDisplay}\t{m.Word}\t{(m.IsCorrected ? "Corrected" : m.MachineVerdict)}") ?? []);
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(string.Join(Environment.NewLine, lines));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        StatusMessage = $"{ActiveReportSection.Title} copied.";
    }
}

/// <summary>A section of the reading report; <see cref="Basis"/> names what its listing is built from.</summary>
public sealed record ReportSection(string Title, string? Basis);
