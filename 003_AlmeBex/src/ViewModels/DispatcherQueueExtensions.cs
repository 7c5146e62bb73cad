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
}
