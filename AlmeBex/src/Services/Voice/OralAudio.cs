using Microsoft.Extensions.Logging;

namespace AlmeBex.Services.Voice;

/// <summary>Route labels the ASR engines report, and their short names for the turn indicator.</summary>
public static class OralAsrRouteLabel
{
    /// <summary>The engine streams the microphone into an on-device recogniser.</summary>
    public const string OnDeviceLive = "on-device-live";
    /// <summary>The engine sends recorded takes to the cloud.</summary>
    public const string Cloud = "cloud";

    public static string ShortNameFor(string routeLabel) => routeLabel switch
    {
        OnDeviceLive => "Live",
        Cloud => "Cloud",
        _ => routeLabel,
    };
}

/// <summary>The app's oral-audio capture route decisions.</summary>
public static class OralAudioApp
{
    /// <summary>Live on-device engines capture live turns; every other engine records the turn.</summary>
    public static OralCaptureRoute RouteFor(string routeLabel) =>
        routeLabel == OralAsrRouteLabel.OnDeviceLive ? OralCaptureRoute.LiveTurn : OralCaptureRoute.RecordedTurn;

    /// <summary>The turn's own recording, when the capture wrote one; empty otherwise.</summary>
    public static string ResolveOwnedCapture(string audioPath) =>
        !string.IsNullOrEmpty(audioPath) && File.Exists(audioPath) ? audioPath : string.Empty;
}

internal static class OralAudioLog
{
    public static void LiveTurnEndedByLanguageUnavailable(ILogger logger, string route) =>
        logger.LogInformation("Live turn ended: the {Route} recogniser has no model for the language", route);

    public static void NotesOnDeviceLanguageUnavailable(ILogger logger, string language) =>
        logger.LogInformation("On-device recognition unavailable for {Language}; later turns skip it", language);
}
