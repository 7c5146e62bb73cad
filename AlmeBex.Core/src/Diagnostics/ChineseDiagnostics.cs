using System.Diagnostics;

namespace AlmeBex.Core.Diagnostics;

/// <summary>Traces for the Chinese datasets: load failures and warm-up timings.</summary>
public static class ChineseDiagnostics
{
    public static int CurrentManagedThreadId => Environment.CurrentManagedThreadId;

    public static void Trace(string name, IReadOnlyDictionary<string, string?> properties) =>
        System.Diagnostics.Trace.WriteLine(
            $"{name} {string.Join(' ', properties.Select(p => $"{p.Key}={p.Value}"))}");

    /// <summary>Runs <paramref name="action"/> and traces how long it took, with the properties it reports.</summary>
    public static void Measure(string name, Action action, Func<TimeSpan, Dictionary<string, string?>> properties)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            action();
        }
        finally
        {
            var bag = properties(watch.Elapsed);
            bag["ms"] = watch.ElapsedMilliseconds.ToString();
            Trace(name, bag);
        }
    }
}
