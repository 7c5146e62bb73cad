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
        // The reporter is registered at construction, before any Opened/Closed call reaches the
        // shared tracker.
        Screens.Register(this);
    }

    public void Opened() => Screens.Show(this);

    public void Closed() => Screens.Hide(this);
}
