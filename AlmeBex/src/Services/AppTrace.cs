using System.Text.Json;
using AlmeBex.Core.Diagnostics;

namespace AlmeBex.Services;

/// <summary>
/// Probe breadcrumbs: one line per step of a phase ("editor.warm.enter", with its properties), written
/// to the app log and marked on the startup trace, so the diagnostics overlay names the step.
/// </summary>
public static class AppTrace
{
    /// <summary>The line for <paramref name="step"/> of <paramref name="phase"/>, with the public properties of <paramref name="properties"/> as JSON.</summary>
    public static string Phase(string phase, string step, object? properties = null) =>
        properties is null ? $"{phase}.{step}" : $"{phase}.{step} {JsonSerializer.Serialize(properties)}";

    public static void Write(string line)
    {
        Serilog.Log.Debug("{Trace}", line);
        StartupTrace.Mark(line);
    }
}
