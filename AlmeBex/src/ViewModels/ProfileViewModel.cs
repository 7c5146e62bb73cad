/*
 * Defines the display objects that the profile page binds to: reader choices, badge tiles,
 * reading, oral and listening history rows, trend bars, highlights, activity entries and a
 * known-units card. The history rows format their titles and detail text from a session in their
 * constructors, so the views only read finished strings. ReadingHistoryRow takes extra text
 * through write-only setters and shows it again only through Summary, PagesLabel, HasCoverage and
 * IsEcho. ReadingHistoryRow and KnownUnitsCard derive from ObservableObject, so their generated
 * properties, such as expansion state, recognised-words text and the chart, raise change
 * notifications for the view.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

public partial record ReaderOption(Guid Id, string Name, string Role, string? Caption = null)
{
    /// <summary>
    /// When Caption is null, this is just Name; otherwise, for example, Name "Ana" and Caption
    /// "Teacher" give "Ana  ·  Teacher". An empty caption still adds the separator.
    /// </summary>
    public string Display => Caption is null ? Name : $"{Name}  ·  {Caption}";

    /// <summary>The reader's user id, by which a learner's own choices are kept.</summary>
    public Guid ReaderUserId => Id;
}

public record BadgeTile(
    string Glyph,
    string Title,
    string Description,
    bool Earned,
    string StatusText,
    double Opacity);

public sealed partial class ReadingHistoryRow : ObservableObject
{
    private readonly string bookTitle;
    private readonly string dateText;
    private readonly string hskText;
    private readonly string wordCountText;
    private readonly string correctnessText;
    /// <summary>
    /// Created once and returned as the same instance by Pages, so callers fill this collection in
    /// place rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<ReadingHistoryPageRow> pages = new();
    /// <summary>
    /// These four fields start empty, and their setters turn null into empty, so HasCoverage,
    /// IsEcho and Summary never see null.
    /// </summary>
    private string coverageText = string.Empty;
    private string echoText = string.Empty;
    private string hskDetail = string.Empty;
    private string pagesText = string.Empty;

    public ReadingHistoryRow(Guid sessionId, Guid? bookId, string bookTitle, string dateText,
        string hskText, string wordCountText, string correctnessText)
    {
        SessionId = sessionId;
        CaptureId = bookId;
        this.bookTitle = bookTitle;
        this.dateText = dateText;
        this.hskText = hskText;
        this.wordCountText = wordCountText;
        this.correctnessText = correctnessText;
        // CanOpen and BookIsGone are fixed here from the constructor's bookId, so later assigning
        // CaptureId does not change either of them.
        CanOpen = bookId is not null;
        BookIsGone = bookId is null;
        // Every row of this type reports itself as a group.
        IsGroup = true;
    }

    public Guid SessionId { get; }
    public string BookTitle => bookTitle;
    public bool BookIsGone { get; }
    public bool CanOpen { get; }
    public string DateText => dateText;
    public string HskText => hskText;
    public string WordCountText => wordCountText;
    public string CorrectnessText => correctnessText;
    public ObservableCollection<ReadingHistoryPageRow> Pages => pages;

    /// <summary>
    /// The property is write-only, so its value can be read back only through PagesLabel.
    /// </summary>
    public string PagesText
    {
        set => pagesText = value ?? string.Empty;
    }

    /// <summary>
    /// Read back only through IsEcho and Summary.
    /// </summary>
    public string EchoText { set => echoText = value ?? string.Empty; }

    /// <summary>
    /// Shown only as one part of Summary.
    /// </summary>
    public string HskDetail { set => hskDetail = value ?? string.Empty; }

    public string CoverageText
    {
        set => coverageText = value ?? string.Empty;
    }

    /// <summary>
    /// True once a non-empty coverage text has been set; setting null or empty makes it false
    /// again.
    /// </summary>
    public bool HasCoverage => !string.IsNullOrEmpty(coverageText);
    public bool IsEcho => !string.IsNullOrEmpty(echoText);

    public Guid? CaptureId { get; set; }

    public bool IsGroup { get; }

    /// <summary>
    /// The generated IsExpanded property raises change notification when the row opens or closes.
    /// </summary>
    [ObservableProperty] private bool isExpanded;

    public string Title => BookTitle;
    public string DateLabel => DateText;
    public string ScoreLabel => CorrectnessText;
    public string PagesLabel => pagesText;

    /// <summary>"12 min" from the reading's start to its end; empty when it has no end.</summary>
    public string DurationLabel { get; init; } = string.Empty;

    /// <summary>The row's details in one line: words, level, echo and coverage, where set.</summary>
    public string Summary => string.Join(" · ",
        new[] { wordCountText, hskText, hskDetail, echoText, coverageText }.Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>The oral sessions held on this reading, shown when the row is expanded.</summary>
    public ObservableCollection<OralHistoryRow> Orals { get; } = new();
}

public record ReadingHistoryPageRow(
    Guid SessionId,
    Guid? BookId,
    string BookTitle,
    string PartText,
    string DateText,
    string WordCountText,
    string CorrectnessText)
{
    /// <summary>
    /// Worked out from BookId on each read, so the value follows a BookId given through a record
    /// with-expression.
    /// </summary>
    public bool CanOpen => BookId is not null;
}

public record TrendBar(string Label, double BarHeight, string ValueText, string Detail);

public sealed class OralHistoryRow
{
    public OralHistoryRow(OralSession session, string readerName)
    {
        // Shows the start in local time as weekday, day, month abbreviation and 12-hour time; the
        // names follow the current culture.
        Title = session.StartedAt.LocalDateTime.ToString("ddd d MMM · h:mm tt");
        // A blank or whitespace name shows as "Unnamed reader"; the level is the session's own label.
        Detail = $"{(string.IsNullOrWhiteSpace(readerName) ? "Unnamed reader" : readerName)} " +
            $"· {session.LevelLabel ?? "no level"} · {session.Rung}";
        ViewLabel = "View \u25BE";
        // The request carries readerName exactly as passed, not the "Unnamed reader" text, and an
        // empty title when the session has no title snapshot.
        Request = new OralSessionReportRequest(session.Id, session.UserId, readerName, session.BookTitleSnapshot ?? string.Empty);
        // The session is kept so that the label properties below are computed from it each time
        // they are read.
        _session = session;
    }

    public string Title { get; }
    public string Detail { get; }
    public string ViewLabel { get; }
    public OralSessionReportRequest Request { get; }

    public string DateLabel => _session.StartedAt.LocalDateTime.ToString("d MMM yyyy");
    public string ScoreLabel => _session.LevelLabel ?? string.Empty;
    /// <summary>
    /// Whole minutes are rounded down but never fall below 1. For example, 30 seconds gives 0,
    /// which becomes "1 min", and 12 minutes 40 seconds gives "12 min". A session with no
    /// CompletedAt gives an empty string.
    /// </summary>
    public string DurationLabel => _session.CompletedAt is { } end ? $"{Math.Max(1, (int)(end - _session.StartedAt).TotalMinutes)} min" : string.Empty;
    public Guid? ReadingSessionId => _session.ReadingSessionId;
    public string? Language => _session.Language;
    public DateTimeOffset StartedAt => _session.StartedAt;

    private readonly OralSession _session;
}

/// <summary>One saved listening session in the progress page's list: opens its report, or is deleted.</summary>
public sealed class ListeningHistoryRow
{
    public ListeningHistoryRow(ListeningSession session, string readerName)
    {
        Session = session;
        Title = session.StartedAt.LocalDateTime.ToString("ddd d MMM · h:mm tt");
        // The corrected score takes the place of the raw score whenever the session has
        // corrections.
        var score = session.HasCorrections ? session.CorrectedScore : session.Score;
        // With no title snapshot and a scored 7 out of 10, this reads "Listening · 7/10"; an
        // unscored session shows "Not scored" in place of the numbers.
        Detail = $"{session.BookTitleSnapshot ?? "Listening"} · {(session.Scored ? $"{score.Correct}/{score.Total}" : "Not scored")}";
        Request = new ListeningSessionReportRequest(session.Id, session.UserId, readerName, session.BookTitleSnapshot ?? string.Empty);
    }

    public ListeningSession Session { get; }
    public string Title { get; }
    public string Detail { get; }
    public ListeningSessionReportRequest Request { get; }
}

/// <summary>A highlight card: a book the reader read most in the period.</summary>
public sealed record ReadingHighlight(string? IconUri, string Title, string Subtitle,
    string FirstLabel, string FirstValue, string SecondLabel, string SecondValue, string ThirdLabel, string ThirdValue);

/// <summary>One entry of the recent-activity list: a reading, an oral session or a listening session.</summary>
public sealed record ActivityEntry(DateTimeOffset At, string Title, string DateLabel, string Summary);

public partial class KnownUnitsCard : ObservableObject
{
    /// <summary>
    /// Marked required, so every object initializer must set ShowLanguage and LanguageName.
    /// </summary>
    public required bool ShowLanguage { init; get; }
    public required string LanguageName { init; get; }
    public bool HasReading { init; get; }
    /// <summary>
    /// Through null!, an unset text is null at run time even though the type says non-null.
    /// </summary>
    public string CountText { init; get; } = null!;
    public string KnownLabel { init; get; } = null!;
    public string MetText { init; get; } = null!;
    public string GainText { init; get; } = null!;
    public string RuleText { init; get; } = null!;
    /// <summary>
    /// Unlike the init-only values above, these generated properties can change after construction
    /// and notify the view when they do.
    /// </summary>
    [ObservableProperty] private bool hasRecognised;
    [ObservableProperty] private string recognisedCountText;
    [ObservableProperty] private string recognisedLabel;
    [ObservableProperty] private string recognisedAskedText;
    [ObservableProperty] private string recognisedRuleText;
    /// <summary>
    /// Set together with HasChart, which the view can use to decide whether to show the image.
    /// </summary>
    [ObservableProperty] private Microsoft.UI.Xaml.Media.Imaging.BitmapImage chartImage;
    [ObservableProperty] private bool hasChart;

    /// <summary>The recognised-words series that stand on their own.</summary>
    public ObservableCollection<AlmeBex.Core.Recall.RecognisedWordsSeries> RecognisedSeries { get; } = new();

    /// <summary>The runs folded together that don't stand on their own.</summary>
    [ObservableProperty] private AlmeBex.Core.Analytics.KnownUnitsPoint? preview;
}
