using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Velbelor.Charting;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Navigation;

namespace AlmeBex.ViewModels;

/// <summary>Trend buckets the portfolio offers, in picker order.</summary>
public enum TrendInterval
{
    Week,
    Month,
    Term,
    Year,
}

public static class IntervalExtensions
{
    public static string Noun(this TrendInterval interval) => interval.ToString().ToLowerInvariant();

    /// <summary>Start of the bucket holding <paramref name="day"/>; a term is four months.</summary>
    public static DateOnly BucketStart(this TrendInterval interval, DateOnly day) => interval switch
    {
        TrendInterval.Week => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)),
        TrendInterval.Month => new DateOnly(day.Year, day.Month, 1),
        TrendInterval.Term => new DateOnly(day.Year, (day.Month - 1) / 4 * 4 + 1, 1),
        _ => new DateOnly(day.Year, 1, 1),
    };

    public static DateOnly Next(this TrendInterval interval, DateOnly start) => interval switch
    {
        TrendInterval.Week => start.AddDays(7),
        TrendInterval.Month => start.AddMonths(1),
        TrendInterval.Term => start.AddMonths(4),
        _ => start.AddYears(1),
    };
}

/// <summary>The portfolio's trend buckets and the summary lines read from them.</summary>
public static class SummaryCadencePlanner
{
    /// <summary>The last <paramref name="count"/> buckets up to today, zero-filled, from the scored sessions.</summary>
    public static IReadOnlyList<TrendPoint> Buckets(IReadOnlyList<SessionScore> scores, TrendInterval interval, int count)
    {
        var start = interval.BucketStart(DateOnly.FromDateTime(DateTime.Today));
        for (var i = 1; i < count; i++)
        {
            start = interval.BucketStart(start.AddDays(-1));
        }
        var points = new List<TrendPoint>();
        for (var at = start; points.Count < count; at = interval.Next(at))
        {
            var end = interval.Next(at);
            var inBucket = scores.Where(s =>
                DateOnly.FromDateTime(s.StartedAt.LocalDateTime) is var d && d >= at && d < end).ToList();
            var scored = inBucket.Where(s => s.AccuracyPct is not null).Select(s => s.AccuracyPct!.Value).ToList();
            var label = interval switch
            {
                TrendInterval.Week => at.ToString("d MMM", CultureInfo.CurrentCulture),
                TrendInterval.Year => at.Year.ToString(CultureInfo.CurrentCulture),
                _ => at.ToString("MMM yy", CultureInfo.CurrentCulture),
            };
            points.Add(new TrendPoint(at, label, inBucket.Count, scored.Count,
                scored.Count == 0 ? null : scored.Average(), scored.Count == 0 ? null : scored.Max()));
        }
        return points;
    }

    public static string ListsText(IReadOnlyList<TrendPoint> points) =>
        $"{points.Sum(p => p.SessionCount)} readings";

    public static string AverageText(IReadOnlyList<TrendPoint> points)
    {
        var scored = points.Sum(p => p.ScoredSessionCount);
        return scored == 0
            ? "Average —"
            : $"Average {points.Where(p => p.AverageAccuracyPct is not null).Sum(p => p.AverageAccuracyPct!.Value * p.ScoredSessionCount) / scored:0}%";
    }

    public static string BestText(IReadOnlyList<TrendPoint> points) =>
        points.Max(p => p.BestAccuracyPct) is { } best ? $"Best {best:0}%" : "Best —";

    public static string BadgeText(TrendInterval interval) =>
        $"Badges earned so far; the chart shows each {interval.Noun()}'s average.";

    /// <summary>
    /// A run scored from its asked words: the recognised ones of <paramref name="compositeQuestion"/>
    /// asked (all the results when null), with <paramref name="totalRecognised"/> words counted.
    /// </summary>
    public static AlmeBex.Core.Recall.RecognisedRun CalculateFromResults(
        IReadOnlyList<AlmeBex.Core.Recall.RecognisedWordsPoint> results, int? compositeQuestion, int totalRecognised)
    {
        var correct = results.Count(r => r.Recognised);
        var question = compositeQuestion ?? results.Count;
        return new(results, totalRecognised, correct, question, question == 0 ? 0 : correct * 100.0 / question);
    }
}

public partial class ReadingPortfolioViewModel
{
    public bool HasReader => SelectedReader is not null;

    /// <summary>Raised when a snapshot of the report is ready to share.</summary>
    public event EventHandler<Guid>? ReportReady;

    public int? ReportSessionId => ReadingRows.Count == 0 ? null : ReadingRows.Count;

    public string CurrentPageRangeLabel => _points.Count == 0
        ? ""
        : $"{_points[0].BucketStart:d MMM yyyy} – {DateTime.Today:d MMM yyyy}";

    private IReadOnlyList<TrendPoint> _points = [];
    private byte[]? _chartPng;

    public Task LoadAsync() => RefreshAsync();

    /// <summary>Loads the picker's readers, then the selected reader's readings, badges and trend.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            if (Readers.Count == 0)
            {
                _suppressReload = true;
                foreach (var option in await ActivityReassignSupport.BuildOptionsAsync(_users))
                {
                    Readers.Add(option);
                }
                CanPickReader = Readers.Count > 1;
                if (_auth.CurrentUserId is { } me)
                {
                    _restore = _selectionMemory.Recall<ReadingPortfolioSelection>(me);
                }
                SelectedReader = Readers.FirstOrDefault(r => r.Id == _pendingRequest?.ReaderId)
                    ?? Readers.FirstOrDefault(r => r.Id == _auth.CurrentUserId)
                    ?? Readers.FirstOrDefault();
                if (_pendingRequest is null) RecallSelection();
                _suppressReload = false;
            }
            else if (_pendingRequest is { } request)
            {
                _suppressReload = true;
                SelectedReader = Readers.FirstOrDefault(r => r.Id == request.ReaderId) ?? SelectedReader;
                _suppressReload = false;
            }
            _pendingRequest = null;
            if (SelectedReader is { } reader)
            {
                await LoadReaderAsync(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading portfolio load failed");
            ErrorMessage = "The reading report could not be loaded.";
        }
        finally
        {
            _suppressReload = false;
            IsLoading = false;
            OnPropertyChanged(nameof(CanShare));
        }
    }

    private async Task LoadReaderAsync(ReaderOption reader)
    {
        var interval = Interval;
        var count = interval == TrendInterval.Week ? WeeksWindow : MonthsWindow;
        var from = DateTimeOffset.Now.AddYears(interval switch { TrendInterval.Term => -4, TrendInterval.Year => -count, _ => -1 });
        var scores = (await _sessions.GetScoresForUserAsync(reader.Id, from))
            .Where(s => IncludeEchoReads || !s.IsEchoRead)
            .ToList();
        var books = (await _books.GetForCurrentUserAsync()).ToDictionary(b => b.Id);
        string? LanguageOf(SessionScore s) => s.BookId is { } id && books.TryGetValue(id, out var b) ? b.Language : null;
        RebuildLanguageChoices(scores.Select(LanguageOf));
        scores = scores.Where(s => InSelectedLanguage(LanguageOf(s))).ToList();
        _points = SummaryCadencePlanner.Buckets(scores, interval, count);
        BuildSummary(_points);
        OnPropertyChanged(nameof(CurrentPageRangeLabel));
        OnPropertyChanged(nameof(IntervalNoun));
        OnPropertyChanged(nameof(TrendCaption));
        OnPropertyChanged(nameof(BadgeSummary));

        var orals = _oral is null ? [] : (await _oral.GetRecentAsync(reader.Id))
            .Select(o => new OralHistoryRow(o, reader.Name))
            .Where(o => InSelectedLanguage(o.Language))
            .ToList();
        var listening = _listening is null ? [] : (await _listening.GetForUserAsync(reader.Id))
            .Where(l => InSelectedLanguage(l.Language))
            .ToList();

        ReadingRows.Clear();
        foreach (var score in scores.OrderByDescending(s => s.StartedAt))
        {
            if (SelectedViewIndex == OralView) break;
            var title = score.BookTitleSnapshot
                ?? (score.BookId is { } id && books.TryGetValue(id, out var b) ? b.Title : "Reading");
            var row = new ReadingHistoryRow(score.SessionId, score.BookId, title,
                score.StartedAt.LocalDateTime.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture),
                "", score.WordsExpected is { } w ? $"{w} words" : "",
                score.AccuracyPct is { } pct ? $"{pct:0}%" : "Not scored")
            {
                DurationLabel = score.EndedAt is { } end ? $"{Math.Max(1, (int)(end - score.StartedAt).TotalMinutes)} min" : "",
            };
            foreach (var oral in orals.Where(o => o.ReadingSessionId == score.SessionId))
            {
                row.Orals.Add(oral);
            }
            ReadingRows.Add(row);
        }
        HasReadingRows = ReadingRows.Count > 0;

        // The books read most in the period, three at most.
        Highlights.Clear();
        foreach (var book in ReadingRows.GroupBy(r => r.Title).OrderByDescending(g => g.Count()).Take(3))
        {
            var best = scores.Where(s => book.Any(r => r.SessionId == s.SessionId)).Max(s => s.AccuracyPct);
            var language = book.First().CaptureId is { } bookId && books.TryGetValue(bookId, out var b)
                ? LanguageChoices.FirstOrDefault(c => c.Code == b.Language)?.Name ?? "" : "";
            Highlights.Add(new ReadingHighlight(null, book.Key, language,
                "Readings", book.Count().ToString(CultureInfo.CurrentCulture),
                "Best", best is { } pct ? $"{pct:0}%" : "—",
                "Last read", book.First().DateLabel));
        }

        var earned = (await _badges.GetForUserAsync(reader.Id)).Select(b => b.BadgeType).ToHashSet();
        Badges.Clear();
        foreach (var badge in BadgeCatalog.All)
        {
            var has = earned.Contains(badge.Type);
            var title = AlmeBex.Localization.Loc.Get(badge.TitleKey) is { Length: > 0 } text ? text : badge.Type;
            Badges.Add(new BadgeTile(badge.Glyph, title, AlmeBex.Localization.Loc.Get(badge.DescriptionKey) ?? "",
                has, has ? "Earned" : "Not yet", has ? 1 : 0.4));
        }
        EarnedCount = earned.Count;

        OralRows.Clear();
        foreach (var oral in orals)
        {
            if (SelectedViewIndex == ReadingView) break;
            OralRows.Add(oral);
        }
        HasOralRows = OralRows.Count > 0;
        OnPropertyChanged(nameof(ReferenceCount));

        ListeningRows.Clear();
        foreach (var session in listening)
        {
            if (SelectedViewIndex != AllViews) break;
            ListeningRows.Add(new ListeningHistoryRow(session, reader.Name));
        }
        HasListeningRows = ListeningRows.Count > 0;

        // The newest activities of every kind the view shows.
        RecentActivity.Clear();
        foreach (var entry in ReadingRows.Select(r => new ActivityEntry(
                         scores.First(s => s.SessionId == r.SessionId).StartedAt, $"Reading · {r.Title}", r.DateLabel, r.Summary))
                     .Concat(OralRows.Select(o => new ActivityEntry(o.StartedAt, "Oral practice", o.DateLabel, o.Detail)))
                     .Concat(ListeningRows.Select(l => new ActivityEntry(l.Session.StartedAt, "Listening", l.Title, l.Detail)))
                     .OrderByDescending(e => e.At).Take(RecentActivityCount))
        {
            RecentActivity.Add(entry);
        }
        ClearKnownUnits();
        OnCommentsChanged();
        await RenderChartAsync();
    }

    /// <summary>The trend line: average accuracy per bucket.</summary>
    private async Task RenderChartAsync()
    {
        var scored = _points.Select((p, i) => (p, i)).Where(x => x.p.AverageAccuracyPct is not null).ToList();
        HasHskSeries = scored.Count > 0;
        if (!HasHskSeries)
        {
            HskChartImage = null;
            _chartPng = null;
            return;
        }
        var labels = _points.Select(p => p.Label).ToList();
        _lastChartSpec = new PlotSpec(
            TrendCaption,
            new PlotAxis(IntervalNoun, Min: -0.5, Max: _points.Count - 0.5,
                TickFormatter: x => (int)Math.Round(x) is var i && i >= 0 && i < labels.Count ? labels[i] : "",
                MinTickStep: 1),
            new PlotAxis("%", Min: 0, Max: 100),
            [new PlotSeries("Average", scored.Select(x => new PlotPoint(x.i, x.p.AverageAccuracyPct!.Value)).ToList(),
                SeriesStyle.LineWithMarkers)],
            ShowLegend: false);
        var width = _chartWidth == 0 ? MaxChartWidth : _chartWidth;
        var bitmap = Velbelor.Charting.Skia.SkiaPlotRenderer.ForCurrentPlatform().Render(_lastChartSpec,
            PlotRenderOptions.Default with { Width = width, Height = width / 2 });
        using var image = SKImage.FromPixelCopy(
            new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul), bitmap.Pixels);
        _chartPng = image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        HskChartImage = await RenderAsync(_chartPng);
    }

    /// <summary>The asked words of a book's runs taken together; null when none was asked.</summary>
    private static AlmeBex.Core.Recall.RecognisedRun? TakeRecognised(
        IReadOnlyList<AlmeBex.Core.Recall.RecognisedWordsPoint> points, Guid? bookId) =>
        points.Count == 0
            ? null
            : SummaryCadencePlanner.CalculateFromResults(points, compositeQuestion: null,
                totalRecognised: points.Where(p => p.Recognised).Select(p => p.Word).Distinct().Count());

    /// <summary>The chart as PNG, for sharing; null before anything was scored.</summary>
    public Task<byte[]?> EnsureSnapshotAsync() => Task.FromResult(_chartPng);

    /// <summary>Keeps the chart's width within bounds for the page's width state.</summary>
    public void UpdateWidthState(string state)
    {
        var width = state == "Wide" ? MaxChartWidth : state == "Medium" ? (MaxChartWidth + MinChartWidth) / 2 : MinChartWidth;
        if (width == _chartWidth) return;
        _chartWidth = width;
        if (_points.Count > 0) _ = RenderChartAsync();
    }

    /// <summary>Raised once a shareable snapshot exists.</summary>
    public Task SaveImageAsync()
    {
        if (_chartPng is not null) ReportReady?.Invoke(this, SelectedReader?.Id ?? Guid.Empty);
        return Task.CompletedTask;
    }

    partial void OnSelectedReaderChanged(ReaderOption? value)
    {
        if (_suppressReload) return;
        RememberSelection();
        _ = RefreshAsync();
    }

    partial void OnIntervalIndexChanged(int value)
    {
        if (_suppressReload) return;
        RememberSelection();
        _ = RefreshAsync();
    }

    partial void OnIncludeEchoReadsChanged(bool value)
    {
        if (_suppressReload) return;
        RememberSelection();
        _ = RefreshAsync();
    }

    partial void OnSelectedLanguageChanged(LanguagePickOption? value)
    {
        if (_suppressReload) return;
        RememberSelection();
        _ = RefreshAsync();
    }

    partial void OnSelectedViewIndexChanged(int value)
    {
        if (_suppressReload) return;
        _ = RefreshAsync();
    }

    /// <summary>The language picker's entry that shows every language at once.</summary>
    private static readonly LanguagePickOption AllTogether = new("", "All together");

    /// <summary>
    /// Offers each language the reader's readings are in, then "All together". The selection is
    /// kept by code; a remembered code waiting from <see cref="RecallSelection"/> is applied here.
    /// </summary>
    private void RebuildLanguageChoices(IEnumerable<string?> readingLanguages)
    {
        var previous = _restoreLanguagePending ? _restoreLanguageCode : SelectedLanguage?.Code;
        _restoreLanguagePending = false;
        var codes = readingLanguages.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).Distinct().Order().ToList();
        var suppress = _suppressReload;
        _suppressReload = true;
        LanguageChoices.Clear();
        foreach (var code in codes)
        {
            LanguageChoices.Add(LanguagePicker.Options([code], code)[0]);
        }
        LanguageChoices.Add(AllTogether);
        SelectedLanguage = LanguageChoices.FirstOrDefault(c => c.Code == previous) ?? AllTogether;
        _suppressReload = suppress;
        ShowLanguagePicker = codes.Count > 1;
    }

    /// <summary>Whether an activity in <paramref name="language"/> belongs to the selected language's view.</summary>
    private bool InSelectedLanguage(string? language) =>
        SelectedLanguage is null || SelectedLanguage == AllTogether || SelectedLanguage.Code == language;

    /// <summary>Removes a listening session after the page confirmed it, and reloads the lists.</summary>
    public async Task DeleteListeningAsync(ListeningHistoryRow row)
    {
        if (_listening is null) return;
        try
        {
            await _listening.DeleteAsync(row.Session.Id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Listening session {SessionId} could not be deleted", row.Session.Id);
            ErrorMessage = "The listening session could not be deleted.";
        }
    }
}
