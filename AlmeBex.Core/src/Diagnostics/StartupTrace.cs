using System.Diagnostics;

namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Shared access to the single <see cref="StartupTraceRecorder"/>. Process startup marks phases on
/// this instance and the diagnostics overlay reads it.
/// </summary>
public static class StartupTrace
{
    /// <summary>
    /// The one recorder for the process. The static members below all forward to it, so startup
    /// code and the overlay see the same phases.
    /// </summary>
    private static readonly StartupTraceRecorder Recorder = new();

    /// <summary>
    /// Same object the static methods write to, for callers that need the full recorder, such as
    /// the worst-stall offset.
    /// </summary>
    public static StartupTraceRecorder Instance => Recorder;

    /// <summary>Start the monotonic clock. Call once at the very top of Main.</summary>
    public static void Start() => Recorder.Start();

    /// <summary>Record a named phase boundary (cheap, bounded, never logs).</summary>
    public static void Mark(string name) => Recorder.Mark(name);

    /// <summary>
    /// Record how late an overlay tick ran, in milliseconds. An overlay tick runs every second, so
    /// a large value is a frozen UI thread; its magnitude is the size of the stall.
    /// </summary>
    public static void RecordUiStall(double lateMs) => Recorder.RecordUiStall(lateMs);

    /// <summary>
    /// Stays 0 until a stall is recorded after Freeze, because earlier stalls are ignored.
    /// </summary>
    public static double MaxUiStallMs => Recorder.MaxUiStallMs;

    /// <summary>
    /// Fix the recorded startup duration as the first-window time. Call it the instant the main
    /// window appears; later marks still record but no longer move <see cref="ElapsedMs"/>.
    /// </summary>
    public static void Freeze() => Recorder.Freeze();

    /// <summary>
    /// Keeps growing with the clock until Freeze, then stays fixed at the first-window value.
    /// </summary>
    public static double ElapsedMs => Recorder.ElapsedMs;

    public static bool IsFrozen => Recorder.IsFrozen;
}
