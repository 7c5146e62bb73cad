namespace AlmeBex.Core.Threading;

/// <summary>
/// Collapses concurrent callers into one in-flight operation. If a caller arrives while the operation is
/// already running, that caller waits for the operation and then starts a fresh one, so work requested after
/// the request began can never be absorbed by an already-finished operation.
/// </summary>
public sealed class SingleFlight
{
    private readonly object gate = new();
    private Task? task;

    public async Task RunAsync(Func<Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        for (; ; )
        {
            Task current;
            Task? started = null;
            lock (gate)
            {
                // Only this caller starts the operation, and it awaits that run below.
                // Callers that arrive later wait for this run and then loop.
                if (task is null || task.IsCompleted)
                {
                    task = started = Start(operation);
                }

                // The task is captured under the lock and awaited outside it.
                current = task;
            }

            // The starting caller returns when its run ends, with the run's exception.
            if (started is not null)
            {
                await started.ConfigureAwait(false);
                return;
            }

            // RunAsync callers never need synchronization context. Keep every loop wakeup on a thread-pool
            // continuation; the initial/restart path above already executes on a thread-pool thread, so no
            // caller-thread or UI-thread bounce is observable by this operation.
            try { await current.ConfigureAwait(false); } catch { }
        }
    }

    private Task Start(Func<Task> operation)
    {
        // Task.Run starts the operation off the caller's thread, and task is cleared when it ends.
        return Task.Run(async () => { try { await operation().ConfigureAwait(false); } finally { task = null; } });
    }

    /// <summary>
    /// This is true only while a started operation has not completed.
    /// </summary>
    public bool IsRunning { get { lock (gate) return task is { IsCompleted: false }; } }
}
