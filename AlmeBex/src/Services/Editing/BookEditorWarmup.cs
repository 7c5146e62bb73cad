using Microsoft.Extensions.DependencyInjection;
using Serilog;
using AlmeBex.Services.Voice;

namespace AlmeBex.Services.Editing;

/// <summary>
/// Off-thread warmup for the book editor. It starts once, as soon as the app shell finishes
/// wiring, so the editor's costly first-open work runs concurrently with the rest of startup
/// instead of on the main thread.
///
/// Every step is best-effort: a failure just leaves the editor's own lazy init to do the
/// work at open time, exactly as before.
/// </summary>
public static class BookEditorWarmup
{
    /// <summary>
    /// Tracer phase marking the off-thread editor graph pre-warm.
    /// </summary>
    public const string TracePhase = "editor.graphWarm";

    /// <summary>
    /// 0 = not started, 1 = started; an int so Interlocked can flip it atomically.
    /// </summary>
    private static int _started;

    /// <summary>
    /// True once the background warmup has run, so the editor's open path can skip its own
    /// inline warm-up.
    /// </summary>
    public static bool IsWarm { get; private set; }

    /// <summary>
    /// Fire the warmup once — idempotent (the second app surface to finish init skips).
    /// services: the app's ServiceProvider (non-null under the editor's gate).
    /// </summary>
    public static void Begin(IServiceProvider? services)
    {
        // Only the first caller moves 0 to 1. A first call with null services still uses up the
        // slot, so a later call with a provider does nothing.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return; // second-caller no-op
        if (services is null)
            return;
        // The task is discarded; TryWarm catches every exception, so nothing escapes unobserved.
        _ = Task.Run(() => WarmCore(services));
    }

    private static void WarmCore(IServiceProvider? services)
    {
        if (services is null)
            return;

        // Set before the warm step runs and whatever its outcome.
        IsWarm = true;

        // GetService returns null when the service isn't registered, and the ?. then skips the
        // pre-warm.
        TryWarm(() => services.GetService<EditorOpenService>()?.PreWarmClosetScan());
    }

    /// <summary>Best-effort warm step with probe breadcrumbs so a phase tag names exactly
    /// which warm sub-step ate the window.</summary>
    private static void TryWarm(Action warm)
    {
        // Nothing is rethrown. Cancellation is traced as "deny" without telemetry, and any other
        // exception is sent to telemetry before it is traced.
        try { AppTrace.Write(AppTrace.Phase("editor.warm", "enter")); warm(); AppTrace.Write(AppTrace.Phase("editor.warm", "ok")); }
        catch (OperationCanceledException) { AppTrace.Write(AppTrace.Phase("editor.warm", "deny", new { why = "canceled" })); }
        catch (Exception ex)
        {
            SplitOpenTelemetry.LogAppException("[editor.warmup]", ex);
            AppTrace.Write(AppTrace.Phase("editor.warm", "deny", new { why = ex.GetType().Name }));
        }
    }

    private static void TryWarm(Func<object?> warm)
    {
        // Like the Action overload, but the "ok" trace also records the result's text, or "null".
        try { AppTrace.Write(AppTrace.Phase("editor.warm", "enter")); var r = warm(); AppTrace.Write(AppTrace.Phase("editor.warm", "ok", new { result = r?.ToString() ?? "null" })); }
        catch (OperationCanceledException) { AppTrace.Write(AppTrace.Phase("editor.warm", "deny", new { why = "canceled" })); }
        catch (Exception ex)
        {
            SplitOpenTelemetry.LogAppException("[editor.warmup]", ex);
            AppTrace.Write(AppTrace.Phase("editor.warm", "deny", new { why = ex.GetType().Name }));
        }
    }
}
