using System.Diagnostics;
using AlmeBex.Core.Diagnostics;

namespace AlmeBex.Core.Text;

/// <summary>
/// Warms every Chinese analysis dataset at once. One owner means one warm path to diagnose; the
/// analysis cost then rides the warm trace, never a screen.
/// </summary>
public static class ChineseDatasets
{
    /// <summary>
    /// This is the same name as the literal passed to Measure in Start.
    /// </summary>
    public const string TracePhase = "chinese.dataWarm";

    /// <summary>
    /// Lazy's default thread-safe mode runs Start at most once per process.
    /// </summary>
    private static readonly Lazy<Task> warm = new(Start);

    /// <summary>
    /// Reading this never starts warming. It stays false while warming runs and after a faulted or
    /// cancelled warm.
    /// </summary>
    public static bool IsWarm => warm.IsValueCreated && warm.Value.IsCompletedSuccessfully;

    /// <summary>
    /// Set at generation time. Never cleared: one warm per process.
    /// </summary>
    public static int? WarmedOnManagedThreadId { get; private set; }

    /// <summary>
    /// Calls to this method are compiled out of builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    private static void verify() => Debug.Assert(
        WarmedOnManagedThreadId is null || ChineseDiagnostics.CurrentManagedThreadId == WarmedOnManagedThreadId,
        "This trace reads IsWarm; run it on the warming thread, where warmth is that device's own fact.");

    private static Task Start() => Task.Run(() =>
    {
        // This records the pool thread that runs the warm.
        WarmedOnManagedThreadId = ChineseDiagnostics.CurrentManagedThreadId;
        ChineseDiagnostics.Measure(
            "chinese.dataWarm",
            () =>
            {
                // Each lookup exists only to force its dataset to load. Results are discarded, and
                // each phase is timed separately.
                warmPhase(nameof(CedictService), () => _ = CedictService.Default.IsAvailable);
                warmPhase(nameof(CharacterCompositionService), () => _ = CharacterCompositionService.Default.IsAvailable);
                warmPhase(nameof(HanHomophones), () => HanHomophones.IsContextFree("且"));
                warmPhase(nameof(HanVariants), () => HanVariants.IsKnown("庵"));
            },
            _ => new Dictionary<string, string?>());
    });

    // Nested under the phase total.
    private static void warmPhase(string name, Action warm) =>
        ChineseDiagnostics.Measure(name, warm, _ => new Dictionary<string, string?>());
}
