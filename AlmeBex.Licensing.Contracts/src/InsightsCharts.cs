namespace AlmeBex.Licensing.Contracts;

/// <summary>Pure arithmetic behind the efficacy dashboard's scatter plots — axis
/// selection, log-scale filtering, and shared-bounds math. UI-free so it can be
/// tested and shared by the page that paints the actual canvases.</summary>
public static class InsightsCharts
{
    /// <summary>The selectable metrics, in dropdown order. Keys are the stable ids the
    /// page stores; <see cref="ChartField.Value"/> projects the metric off an
    /// <see cref="EfficacyBehaviourRow"/>.</summary>
    public static readonly IReadOnlyList<ChartField> Fields =
    [
        new("logins", "Logins", r => r.LoginCount),
        new("last_7d", "Activity — last 7 days", r => r.ActiveDaysInLast7),
        new("last_30d", "Activity — last 30 days", r => r.ActiveDaysInLast30),
        new("articles_read", "Articles read", r => r.Reads.EngagedCount),
        new("articles_discovered", "Articles discovered", r => r.ArticlesDiscovered),
        new("logically_reach", "Logically reach", r => r.LogicallyReach),
        new("subscribed", "Sources subscribed", r => r.SubscribedCount),
        new("organised", "Topics organized into",
            r => r.TopicsCreated + r.TopicsAdded
               + (r.NamedPlaceDefined ? 1m : 0m)
               + r.LabelsCreated + r.OwnLabelsAssigned),
        new("lifetime_logins", "Lifetime logins", r => r.LifetimeLogins),
    ];

    /// <summary>One selectable axis metric: a stable key, the label shown in the
    /// dropdown, and a delegate projecting the metric off a row
    /// (<c>null</c> = field not recorded for that row).</summary>
    public sealed record ChartField(string Key, string Label, Func<EfficacyBehaviourRow, decimal?> Value);

    /// <summary>One plotted point plus the row it came from, so a click/tap can open
    /// the member's usage drilldown.</summary>
    public sealed record ScatterPoint(decimal X, decimal Y, EfficacyBehaviourRow Row);

    /// <summary>The outcome of a chart's plot-readiness rule: the points that survived
    /// (both metrics recorded, both positive) and the <see cref="Excluded"/> count the
    /// caption discloses.</summary>
    public sealed record Selection(IReadOnlyList<ScatterPoint> Points, int Excluded);

    /// <summary>Pick the chart points: keep rows whose both metrics are recorded and
    /// positive — zero can't sit on a log axis but is a real value, so zero-valued
    /// pairs count as <see cref="Selection.Excluded"/> rather than plotting.</summary>
    public static Selection Select(
        IEnumerable<EfficacyBehaviourRow> rows,
        Func<EfficacyBehaviourRow, decimal?> xMetric,
        Func<EfficacyBehaviourRow, decimal?> yMetric)
    {
        List<ScatterPoint> points = [];
        var excluded = 0;
        // Rows are enumerated once, and each metric delegate runs once per row.
        foreach (var row in rows)
        {
            var x = xMetric(row);
            var y = yMetric(row);
            // A null never matches "> 0", so an unrecorded, zero or negative metric is excluded.
            // For example, x=3, y=0 is excluded and x=3, y=2 plots.
            if (x is > 0 && y is > 0)
            {
                // Both values are non-null here because they passed the pattern match.
                points.Add(new ScatterPoint(x.Value, y.Value, row));
            }
            else
            {
                // Each row lands in exactly one branch, so Points.Count plus Excluded equals the
                // number of rows enumerated.
                excluded++;
            }
        }

        return new Selection(points, excluded);
    }

    /// <summary>Shared log-axis bounds: the minimum and maximum values one axis spans.</summary>
    public sealed record Bounds(double Min, double Max);
}
