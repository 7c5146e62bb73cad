using Microsoft.UI.Dispatching;

namespace AlmeBex.ViewModels;

internal static class DispatcherQueueExtensions
{
    /// <summary>Runs <paramref name="action"/> now when already on the queue's thread (or there is no queue), else queues it.</summary>
    public static void EnqueueOrInvoke(this DispatcherQueue? queue, Action action)
    {
        if (queue is null || queue.HasThreadAccess)
            action();
        else
            queue.TryEnqueue(() => action());
    }

    /// <summary>Runs <paramref name="action"/> on the queue's thread; the task ends when it has run.</summary>
    public static Task RunAsync(this DispatcherQueue? queue, Action action) =>
        queue.RunAsync(() => { action(); return Task.CompletedTask; });

    /// <summary>Runs <paramref name="work"/> on the queue's thread; the task ends when the work has.</summary>
    public static Task RunAsync(this DispatcherQueue? queue, Func<Task> work)
    {
        if (queue is null || queue.HasThreadAccess)
            return work();
        var done = new TaskCompletionSource();
        if (!queue.TryEnqueue(async () =>
            {
                try { await work(); done.SetResult(); }
                catch (Exception ex) { done.SetException(ex); }
            }))
            done.SetCanceled();
        return done.Task;
    }
}
