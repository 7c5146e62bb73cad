namespace AlmeBex.Services;

/// <summary>Runs work on the UI thread of the app's window.</summary>
internal static class DispatcherProviderShim
{
    /// <summary>Queues <paramref name="work"/>; false when there is no window or its queue refused.</summary>
    public static bool Enqueue(Func<Task> work) =>
        MainWindow.Instance?.DispatcherQueue is { } queue && queue.TryEnqueue(() => _ = work());
}
