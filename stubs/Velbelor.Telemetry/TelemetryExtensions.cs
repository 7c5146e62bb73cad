// Stands in for Velbelor.Telemetry's convenience calls, each one mapped onto TrackEvent.
using System.Globalization;
using System.Reflection;

namespace Velbelor.Telemetry;

public static class TelemetryExtensions
{
    public static void TrackEvent<TValue>(this IVelbelorTelemetry telemetry, string name, IEnumerable<KeyValuePair<string, TValue>> properties)
        => telemetry.TrackEvent(name, Collect(properties));

    public static void Track(this IVelbelorTelemetry telemetry, string name, IEnumerable<KeyValuePair<string, string?>> properties)
        => telemetry.TrackEvent(name, Collect(properties));

    /// <summary>Tracks an event object under its type name, with its public properties.</summary>
    public static void Track(this IVelbelorTelemetry telemetry, object evt)
        => telemetry.TrackEvent(evt.GetType().Name, PropertiesOf(evt));

    /// <summary>Tracks <paramref name="name"/> with the dimensions' public properties and the sender's type.</summary>
    public static void Track(this IVelbelorTelemetry telemetry, object sender, string name, object dimensions,
        IEnumerable<KeyValuePair<string, string>>? properties = null)
    {
        var all = PropertiesOf(dimensions);
        all["source"] = sender.GetType().Name;
        foreach (var (key, value) in properties ?? [])
            all[key] = value;
        telemetry.TrackEvent(name, all);
    }

    public static void TrackNavigation(this IVelbelorTelemetry telemetry, string page)
        => telemetry.TrackEvent("Navigation", new Dictionary<string, string> { ["page"] = page });

    public static void TrackAction(this IVelbelorTelemetry telemetry, string action, string page, string? target,
        params (string Key, string Value)[] extra)
    {
        var properties = new Dictionary<string, string> { ["page"] = page };
        if (target is not null)
            properties["target"] = target;
        foreach (var (key, value) in extra)
            properties[key] = value;
        telemetry.TrackEvent(action, properties);
    }

    public static void SetUser(this IVelbelorTelemetry telemetry, string userId, string email, string? tier)
        => telemetry.TrackEvent("SetUser", new Dictionary<string, string>
        {
            ["user_id"] = userId,
            ["email"] = email,
            ["tier"] = tier ?? string.Empty,
        });

    public static Task TrackEventAsync(this IVelbelorTelemetry telemetry, string name, long? absoluteLatencyMs = null)
    {
        telemetry.TrackEvent(name, absoluteLatencyMs is { } ms
            ? new Dictionary<string, string> { ["latency_ms"] = ms.ToString(CultureInfo.InvariantCulture) }
            : null);
        return Task.CompletedTask;
    }

    private static Dictionary<string, string> Collect<TValue>(IEnumerable<KeyValuePair<string, TValue>> properties)
        => properties.ToDictionary(p => p.Key, p => Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? string.Empty);

    private static Dictionary<string, string> PropertiesOf(object value)
        => value.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .ToDictionary(p => p.Name, p => Convert.ToString(p.GetValue(value), CultureInfo.InvariantCulture) ?? string.Empty);
}
