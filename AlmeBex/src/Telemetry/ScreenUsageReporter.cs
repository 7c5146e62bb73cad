using Velbelor.Telemetry;
using AlmeBex.Core.Analytics;

namespace AlmeBex.Telemetry;

/// <summary>
/// Tracks a page's visible dwell time. Opened/Closed hook into a page's
/// Loaded/Unloaded events.
/// </summary>
internal sealed class ScreenUsageReporter
{
    /// <summary>
    /// Screen whose dwell is tracked right now; null between screens.
    /// </summary>
    internal static string? CurrentScreen { get; private set; }

    /// <summary>
    /// One tracker serves all reporters, and it writes CurrentScreen back through this callback. So
    /// a single screen is current at a time across every page.
    /// </summary>
    private static readonly CurrentScreenTracker Screens = new(value => CurrentScreen = value);

    private readonly IVelbelorTelemetry _telemetry;
    private readonly string _screen;
    private readonly ScreenUsageTimer _timer = new();

    public ScreenUsageReporter(IVelbelorTelemetry telemetry, string screen)
    {
        _telemetry = telemetry;
        _screen = screen;
    }

    public void Opened() => Screens.Enter(_screen);

    public void Closed() => Screens.Leave(_screen);

    private TelemetryContext? _context;

    /// <summary>The page is on screen: marks it current and starts its dwell time; <paramref name="context"/> rides on the dwell event.</summary>
    public void Start(TelemetryContext? context = null)
    {
        _context = context;
        Opened();
        _timer.Open(DateTimeOffset.UtcNow);
    }

    /// <summary>The page left the screen: reports how long it was visible.</summary>
    public void Stop()
    {
        Closed();
        if (_timer.Close(DateTimeOffset.UtcNow) is not { } dwell)
            return;
        var properties = new Dictionary<string, string>
        {
            ["screen"] = _screen,
            ["seconds"] = ((int)dwell.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        foreach (var (key, value) in _context?.Properties ?? new Dictionary<string, string?>())
            properties[key] = value ?? string.Empty;
        _telemetry.TrackEvent(TelemetryEvents.ScreenUsage, properties);
    }
}
