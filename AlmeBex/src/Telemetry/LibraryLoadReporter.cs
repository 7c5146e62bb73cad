using System.Globalization;
using Velbelor.Telemetry;

namespace AlmeBex.Telemetry;

/// <summary>Reports how long the library took to load, once per library view.</summary>
public static class LibraryLoadReporter
{
    /// <param name="shownMs">When the first rows drew; null when they never did.</param>
    /// <param name="reported">The view's once-flag; set here.</param>
    public static void TryReport(IVelbelorTelemetry telemetry, double ms, double? shownMs, bool fromSnapshot, ref bool reported)
    {
        if (reported)
            return;
        reported = true;
        var properties = new Dictionary<string, string>
        {
            ["ms"] = ((long)ms).ToString(CultureInfo.InvariantCulture),
            ["from_snapshot"] = fromSnapshot ? "true" : "false",
        };
        if (shownMs is { } shown)
            properties["shown_ms"] = ((long)shown).ToString(CultureInfo.InvariantCulture);
        telemetry.TrackEvent(TelemetryEvents.LibraryLoad, properties);
    }
}
